/*
 * These tests drive the indicator library through static Indicator calls, with
 * ListenerTaskManager's static Configuration pointed at a TestServer whose answer function chooses
 * a reply for each request. Calls such as Authorize and TrackUsage return before the work is done.
 * The tests therefore poll, either through WaitUntil on the server's record or through
 * WaitForResponse, which keeps calling Indicator.GetResponse until a JSON response of the wanted
 * CommandType appears. Indicators and the service state are shared across tests, so each test that
 * initialises an indicator shuts it down in a finally block. The last two tests exercise
 * ObservableCommandSource and IndicatorTaskInfo directly under concurrent use.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using OBDALIA.MetaTrader;
using OBDALIA.MetaTrader.Commands;
using OBDALIA.MetaTrader.Commands.Responses;
using Xunit;

namespace OBDALIA.Tests
{
    // The indicator library as the terminal drives it: through Indicator, with ListenerTaskManager's
    // configuration pointed at a server that the test starts.
    public class IndicatorTests
    {
        /// <summary>
        /// This is the reply for any request a test does not expect, so a call to the wrong
        /// endpoint gets a 404 instead of a plausible answer.
        /// </summary>
        private static readonly Tuple<int, string> NotFound = Tuple.Create(404, string.Empty);

        private static TestServer StartServer(Func<string, Tuple<int, string>> answer)
        {
            var server = new TestServer(answer);
            ListenerTaskManager.Configuration.Server = server.Url;
            ListenerTaskManager.Configuration.Api = server.Url + "api/";
            ListenerTaskManager.Configuration.GoogleAnalyticsUrl = server.Url + "collect";
            return server;
        }

        /// <summary>
        /// Initialize alone registers the indicator. The SetState call then marks it running, which
        /// the polling, version and service-state tests need. The authorisation and usage tests
        /// skip it.
        /// </summary>
        private static void Start(string indicatorUniqueId, string indicatorType, string ticker)
        {
            Indicator.Initialize(indicatorUniqueId, "Broker", "42", 1, 4, "en-US", ticker, 1, indicatorType);
            Indicator.SetState(indicatorUniqueId, true);
        }

        private static void Shutdown(params string[] indicatorUniqueIds)
        {
            foreach (var indicatorUniqueId in indicatorUniqueIds)
            {
                Indicator.Shutdown(indicatorUniqueId);
            }
        }

        /// <summary>
        /// The condition is polled every 50 ms. After 15 seconds the method returns false instead
        /// of blocking, and callers pass the result to Assert.True so that a timeout fails with a
        /// message.
        /// </summary>
        private static bool WaitUntil(Func<bool> condition)
        {
            var stopwatch = Stopwatch.StartNew();
            while (!condition())
            {
                if (stopwatch.Elapsed > TimeSpan.FromSeconds(15)) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// Responses of another command type, or without the given text, are passed over and
        /// GetResponse is called again. The default text is empty, which every string contains, so
        /// then only the type decides.
        /// </summary>
        private static JObject WaitForResponse(string indicatorUniqueId, string commandType, string text = "")
        {
            JObject found = null;
            Assert.True(WaitUntil(() =>
            {
                var json = Indicator.GetResponse(indicatorUniqueId);
                var response = JObject.Parse(json);
                // The match is stored in the captured variable so that the parsed object can be
                // returned after the wait.
                found = (string)response["CommandType"] == commandType && json.Contains(text) ? response : null;
                return found != null;
            }), "no " + commandType + " response for " + indicatorUniqueId);
            return found;
        }

        /// <summary>
        /// Only OnNext runs the supplied action; errors and completion are ignored.
        /// </summary>
        private sealed class CommandObserver : IObserver<string>
        {
            private readonly Action _onNext;

            public CommandObserver(Action onNext)
            {
                _onNext = onNext;
            }

            public void OnNext(string command) { _onNext(); }
            public void OnError(Exception error) { }
            public void OnCompleted() { }
        }

        /// <summary>
        /// The four cases are these. A non-empty error_message refuses access with that message. An
        /// empty one authorises. A missing error_message element refuses with an empty message.
        /// Application id 0 uses AccessWithPlatformAndIndicator instead of
        /// CheckAccessWithIndicator. Only requestStart gets the XML, so a request sent to the other
        /// endpoint receives NotFound.
        /// </summary>
        [Theory]
        [InlineData(14, "<r><error_message>Account not entitled</error_message></r>", false, "Account not entitled", "GET /ws_Indicators.asmx/CheckAccessWithIndicator?")]
        [InlineData(14, "<r><error_message></error_message></r>", true, "", "GET /ws_Indicators.asmx/CheckAccessWithIndicator?")]
        [InlineData(14, "<r></r>", false, "", "GET /ws_Indicators.asmx/CheckAccessWithIndicator?")]
        [InlineData(0, "<r><error_message /></r>", true, "", "GET /ws_Metatrader.asmx/AccessWithPlatformAndIndicator?")]
        public void Authorize_AnswersWithTheLicenceServiceVerdict(int applicationId, string xml, bool authorized, string errorMessage, string requestStart)
        {
            using (var server = StartServer(request => request.StartsWith(requestStart) ? Tuple.Create(200, xml) : NotFound))
            {
                Indicator.Initialize("auth", "Broker", "42", 1, 4, "en-US", "EURUSD", 1, DefaultIndicatorTypes.Lines);
                try
                {
                    Indicator.Authorize("auth", applicationId, 4, "1000", "USD", DefaultIndicatorTypes.Lines);

                    var response = WaitForResponse("auth", DefaultCommandNames.Authorize);
                    Assert.Equal("auth", (string)response["IndicatorId"]);
                    Assert.Equal(authorized, (bool)response["Authorized"]);
                    Assert.Equal(errorMessage, (string)response["ErrorMessage"]);
                    Assert.True(server.Received(requestStart));
                }
                finally
                {
                    Shutdown("auth");
                }
            }
        }

        [Fact]
        public void TechnicalAnalysis_IsPolledForAnalystViewsIndicatorsOnly()
        {
            // Only the EURUSD analysis request gets an answer; everything else is a 404.
            using (var server = StartServer(request => request.StartsWith("GET /ws_Metatrader.asmx/GetLastATWithPlatform?ticker=EURUSD")
                ? Tuple.Create(200, "<analysis>EURUSD up</analysis>") : NotFound))
            {
                // The Lines indicator is given GBPUSD so that any request it makes could be told
                // apart from the AnalystViews one on EURUSD.
                Start("lines", DefaultIndicatorTypes.Lines, "GBPUSD");
                Start("views", DefaultIndicatorTypes.AnalystViews, "EURUSD");
                try
                {
                    var response = WaitForResponse("views", DefaultCommandNames.NewTACheck);
                    Assert.Equal("<analysis>EURUSD up</analysis>", (string)response["XmlResponse"]);
                    // The whole query up to the token is compared in this order: ticker, langue,
                    // termID, format, isDemo, then token. The language, terminal id and demo flag
                    // come from Initialize.
                    Assert.True(server.Received("GET /ws_Metatrader.asmx/GetLastATWithPlatform?ticker=EURUSD&langue=en-US&termID=1&format=1&isDemo=1&token="));
                    Assert.False(server.Received("GET /ws_Metatrader.asmx/GetLastATWithPlatform?ticker=GBPUSD"));
                }
                finally
                {
                    Shutdown("lines", "views");
                }
            }
        }

        [Fact]
        public void TrackUsage_SendsAHitWithTheTrackingId()
        {
            using (var server = StartServer(request => request.StartsWith("POST /collect") ? Tuple.Create(200, string.Empty) : NotFound))
            {
                Indicator.Initialize("usage", "Broker", "42", 1, 4, "en-US", "EURUSD", 1, DefaultIndicatorTypes.Lines);
                try
                {
                    // The hit is sent asynchronously, so the test first waits for any POST to
                    // /collect before checking its body.
                    Indicator.TrackUsage("usage", "Broker", "MT4", "Lines");

                    Assert.True(WaitUntil(() => server.Received("POST /collect")));
                    // The recorded entry is the request line plus the form-encoded body. The uid
                    // is the broker name and account from Initialize joined by " - ", which
                    // encodes to "Broker+-+42". The category, action and label are the TrackUsage
                    // arguments.
                    Assert.True(server.Received("POST /collect v=1&tid=" + ListenerTaskManager.Configuration.GoogleAnalyticsTrackingId + "&uid=Broker+-+42&t=event&ec=Broker&ea=MT4&el=Lines"));
                }
                finally
                {
                    Shutdown("usage");
                }
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void VersionCheck_ReportsNoInstallUnlessTheInstallerRan(bool newVersionOnServer)
        {
            var installedVersion = ListenerTaskManager.Configuration.Version;
            // When newVersionOnServer is true, the server reports the installed version with ".1"
            // appended, for example "2.3" becomes "2.3.1"; otherwise it reports the installed
            // version unchanged.
            var serverVersion = newVersionOnServer ? installedVersion + ".1" : installedVersion;
            using (var server = StartServer(request => request.StartsWith("GET /api/version?" + installedVersion)
                ? Tuple.Create(200, "\"" + serverVersion + "\"") : NotFound))
            {
                // The command is scheduled before the indicator starts, so its response has a
                // registered indicator to reach once Start runs.
                ListenerTaskManager.ScheduleCommand(new VersionCheckCommand(), 0);
                Start("version", DefaultIndicatorTypes.Lines, "EURUSD");
                try
                {
                    var response = WaitForResponse("version", DefaultCommandNames.NewVersionCheck);
                    // In both cases the response says there is no new version and no success. When
                    // a newer version is served, the download gets a 404 from this server, so no
                    // installer ever runs.
                    Assert.False((bool)response["IsNewVersion"]);
                    Assert.False((bool)response["Success"]);
                    Assert.Equal(installedVersion, ListenerTaskManager.Configuration.Version);
                    // The download is requested exactly when the served version differs from the
                    // installed one.
                    Assert.Equal(newVersionOnServer, server.Received("GET /api/download"));
                }
                finally
                {
                    Shutdown("version");
                }
            }
        }

        [Fact]
        public void ServiceState_StaysRunningUntilTheLastRunningIndicatorStops()
        {
            using (StartServer(request => NotFound))
            {
                Start("first", DefaultIndicatorTypes.Lines, "EURUSD");
                Start("second", DefaultIndicatorTypes.Lines, "GBPUSD");
                try
                {
                    // The one-second pause gives the stop of the first indicator time to take
                    // effect. The service must still be Running because the second indicator is
                    // running.
                    Indicator.SetState("first", false);
                    Thread.Sleep(1000);
                    Assert.Equal(ServiceState.Running, ListenerTaskManager.Current.Status);

                    Indicator.SetState("second", false);
                    // Only once the last running indicator stops may the status reach Stopped.
                    Assert.True(WaitUntil(() => ListenerTaskManager.Current.Status == ServiceState.Stopped));
                }
                finally
                {
                    Shutdown("first", "second");
                }
            }
        }

        [Fact]
        public void Shutdown_ReturnsWhileTheLastStateChangeIsStillQueued()
        {
            using (StartServer(request => NotFound))
            {
                // The same id is reused for 20 rounds of start, stop and shutdown, so each
                // Shutdown must free the id for the next Initialize. The stop and shutdown run
                // back to back, so the state change may still be queued when Shutdown is called.
                for (var i = 0; i < 20; i++)
                {
                    Start("closing", DefaultIndicatorTypes.Lines, "EURUSD");
                    var shutdown = new Thread(() =>
                    {
                        Indicator.SetState("closing", false);
                        Indicator.Shutdown("closing");
                    }) { IsBackground = true };
                    shutdown.Start();
                    Assert.True(shutdown.Join(TimeSpan.FromSeconds(10)), "Shutdown hung in round " + i);
                }
            }
        }

        [Fact]
        public void GetResponse_HandsLogLinesToTheTerminalAndNoResponseToUnregisteredIndicators()
        {
            using (StartServer(request => NotFound))
            {
                Indicator.Initialize("log", "Broker", "42", 1, 4, "en-US", "EURUSD", 1, DefaultIndicatorTypes.Lines);
                try
                {
                    ListenerTaskManager.Logger.Info("log line for the terminal");

                    // A logger call becomes a Log response for the registered indicator. Its
                    // Message ends with the level, the logger name and the text, separated by "|".
                    Assert.EndsWith("|INFO|OBDALIA.MetaTrader.ListenerTaskManager|log line for the terminal", (string)WaitForResponse("log", DefaultCommandNames.Log, "log line for the terminal")["Message"]);
                    // An id that was never initialised gets the NoResponse JSON, whose IndicatorId
                    // is empty.
                    Assert.Equal(CommandResponse.SerializeNoResponse(), Indicator.GetResponse("unregistered"));
                    Assert.Equal("{\"CommandType\":\"NoResponse\",\"IndicatorId\":\"\"}", CommandResponse.SerializeNoResponse());
                }
                finally
                {
                    Shutdown("log");
                }
            }
        }

        [Fact]
        public void CommandSource_NotifiesEveryObserverAfterQuickRestartsAndWhileAnotherThreadSubscribes()
        {
            var source = new ObservableCommandSource<string>();
            var received = new ManualResetEventSlim();
            // Two hundred start and stop cycles come first, so that the later Start and Send run
            // after many quick restarts.
            for (var i = 0; i < 200; i++)
            {
                source.Start();
                source.Stop();
            }

            // This observer subscribes another observer from a separate thread and joins it while
            // still inside OnNext. Notification must therefore let Subscribe proceed meanwhile,
            // and the observer added after it must still be called.
            source.Subscribe(new CommandObserver(() =>
            {
                var subscriber = new Thread(() => source.Subscribe(new CommandObserver(() => { })));
                subscriber.Start();
                subscriber.Join();
            }));
            source.Subscribe(new CommandObserver(received.Set));
            source.Start();
            try
            {
                source.Send("command");
                Assert.True(received.Wait(TimeSpan.FromSeconds(10)));
            }
            finally
            {
                source.Stop();
            }
        }

        [Fact]
        public void IndicatorTaskInfo_DisposesWhileAWorkerIsStillRunning()
        {
            var release = new ManualResetEventSlim();
            var info = new IndicatorTaskInfo();
            // The first worker blocks until release is set, so Dispose runs while that task is
            // still running. The test passes if Dispose returns without throwing, and the worker
            // is released afterwards.
            info.Workers.TryAdd(1, Task.Run(() => { release.Wait(); return (CommandResponse)null; }));
            info.ScheduledTaskWorkers.TryAdd(2, Task.FromResult<CommandResponse>(null));

            info.Dispose();
            release.Set();
        }
    }
}
