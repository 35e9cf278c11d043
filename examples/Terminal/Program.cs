// Example that plays the MetaTrader terminal: it calls the starts (Indicator, ProductsBrowser)
// and IniFile the way the terminal's indicators and expert advisor do.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using OBDALIA.Analytics;
using OBDALIA.MetaTrader;
using OBDALIA.MetaTrader.Commands.Responses;
using OBDALIA.MetaTrader.ExpertAdvisors;

namespace OBDALIA.Examples.Terminal
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // A missing first argument becomes the empty string, which falls to the usage branch
            // and exit code 2.
            var command = args.Length > 0 ? args[0] : string.Empty;

            // The arguments are indicator, broker, account, type and then tickers, so five is the
            // minimum for at least one ticker.
            if (command == "indicator" && args.Length >= 5)
            {
                RunIndicators(args[1], args[2], args[3], args.Skip(4).ToArray());
            }
            else if (command == "expert" && args.Length == 5)
            {
                RunExpertAdvisor(args[1], args[2], args[3], args[4]);
            }
            else if (command == "ini" && args.Length == 5)
            {
                // Only this branch can return 1, when an existing file fails to read; the other
                // successful paths fall through to 0.
                return RunIni(args[1], args[2], args[3], args[4]);
            }
            else
            {
                Console.WriteLine("usage: Terminal indicator <broker> <account> <indicatorType> <ticker>...");
                Console.WriteLine("       Terminal expert <broker> <account> <balance> <currency>");
                Console.WriteLine("       Terminal ini <file> <section> <name> <value>");
                return 2;
            }

            return 0;
        }

        private static void RunIndicators(string broker, string account, string indicatorType, string[] tickers)
        {
            // Ids join type and ticker, so type "trend" with ticker "EURUSD" gives "trend-EURUSD";
            // repeating a ticker repeats an id.
            var ids = tickers.Select(ticker => indicatorType + "-" + ticker).ToArray();

            for (var i = 0; i < ids.Length; i++)
            {
                // Initialize must precede the other calls for each id, because they look up the
                // parameters registered under that id.
                Indicator.Initialize(ids[i], broker, account, 1, 4, "en-US", tickers[i], 1, indicatorType);
                Indicator.SetState(ids[i], true);
                Indicator.Authorize(ids[i], 14, 4, "10000", "USD", indicatorType);
                Indicator.TrackUsage(ids[i], broker, "MT4", indicatorType);
            }

            // Computed once and compared by string equality to skip empty polls.
            var noResponse = CommandResponse.SerializeNoResponse();
            // Polls each id about every 100 ms for five seconds of wall-clock time and prints only
            // responses that differ from the no-response text.
            var until = DateTime.Now.AddSeconds(5);
            while (DateTime.Now < until)
            {
                foreach (var id in ids)
                {
                    var response = Indicator.GetResponse(id);
                    if (response != noResponse)
                    {
                        Console.WriteLine(id + ": " + response);
                    }
                }
                Thread.Sleep(100);
            }

            foreach (var id in ids)
            {
                // Stops each indicator before shutting it down, while its parameters are still
                // registered.
                Indicator.SetState(id, false);
                Indicator.Shutdown(id);
            }
        }

        private static void RunExpertAdvisor(string broker, string account, string balance, string currency)
        {
            // The update check runs first, with a token that never cancels.
            ProductsBrowser.CheckForUpdates(CancellationToken.None);

            var config = ProductsBrowser.GetBrokerConfig(broker, account, 1, 4, "en-US", balance, currency);
            // Null when the factory created no provider or the provider returned no configuration.
            if (config == null)
            {
                Console.WriteLine("No broker configuration was given (provider: " + ProductsBrowser.Configuration.BrokerConfigProvider + ")");
                return;
            }

            Console.WriteLine("Handshake path: " + config.HandshakePath);
            // Prints applications in dictionary order; the integer keys are not shown.
            foreach (var application in config.Applications.Values)
            {
                Console.WriteLine("Application " + application.Id + ": " + application.Title);
            }
        }

        private static int RunIni(string file, string section, string name, string value)
        {
            var ini = new IniFile();
            // A missing file skips the read and starts from an empty IniFile; only an existing
            // file that fails to read stops with exit code 1.
            if (File.Exists(file) && !ini.ReadFile(file))
            {
                Console.WriteLine("Could not read " + file);
                return 1;
            }

            ini.SetEntry(section, name, value);
            ini.WriteFile(file);
            // Echoes the whole written file so the result can be checked.
            Console.WriteLine(File.ReadAllText(file));
            return 0;
        }
    }
}
