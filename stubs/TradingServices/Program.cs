// Stand-in for what is not here: the vendor's web services (licence check, broker entitlements,
// Galrelin feed, technical analysis feed, version and download API), the analytics service that
// takes the usage hits, and the installer that the version checks download and run.
// Licence and entitlement answers always refuse; no argument or setting changes that.
using System;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Web;

namespace OBDALIA.Stubs.TradingServices
{
    public static class Program
    {
        private const string Refusal = "<response><error_message>Access refused by the stand-in licence service</error_message></response>";

        public static int Main(string[] args)
        {
            if (args.Length > 0 && args[0].StartsWith("/"))
            {
                return RunAsInstaller(args);
            }

            var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:18080/";
            var version = args.Length > 1 ? args[1] : "1.0.0";

            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Listening on " + prefix + ", answering version " + version);

            while (true)
            {
                var context = listener.GetContext();
                try
                {
                    Answer(context, version);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Request failed: " + ex.Message);
                }
                finally
                {
                    context.Response.Close();
                }
            }
        }

        private static int RunAsInstaller(string[] args)
        {
            var line = string.Join(" ", args);
            Console.WriteLine("Installer stand-in started with: " + line);
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "obdalia-installer.log"), line + Environment.NewLine);
            return 0;
        }

        private static void Answer(HttpListenerContext context, string version)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath.TrimStart('/');
            var query = request.QueryString;
            Console.WriteLine(request.HttpMethod + " /" + path + request.Url.Query);

            if (request.HttpMethod == "POST" && path == "collect")
            {
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                var hit = HttpUtility.ParseQueryString(body);
                foreach (string name in hit.AllKeys)
                {
                    Console.WriteLine("  " + name + " = " + hit[name]);
                }
                Write(context, 200, "text/plain", string.Empty);
            }
            else if (request.HttpMethod != "GET")
            {
                Write(context, 405, "text/plain", string.Empty);
            }
            else if (path == "ws_Indicators.asmx/CheckAccessWithIndicator"
                     || path == "ws_Metatrader.asmx/AccessWithPlatformAndIndicator"
                     || path == "ws_Metatrader.asmx/GetApplicationsByPlatform")
            {
                Write(context, 200, "text/xml", Refusal);
            }
            else if (path == "ws_Metatrader.asmx/GetLastATWithPlatform")
            {
                Write(context, 200, "text/xml", "<technical_analysis><ticker>" + SecurityElement.Escape(query["ticker"])
                    + "</ticker><termID>" + SecurityElement.Escape(query["termID"])
                    + "</termID><langue>" + SecurityElement.Escape(query["langue"])
                    + "</langue><date>" + DateTime.UtcNow.ToString("s") + "</date></technical_analysis>");
            }
            else if (path == "api/version")
            {
                Write(context, 200, "application/json", "\"" + version + "\"");
            }
            else if (path == "api/download")
            {
                var installer = File.ReadAllBytes(typeof(Program).Assembly.Location);
                context.Response.ContentType = "application/octet-stream";
                context.Response.OutputStream.Write(installer, 0, installer.Length);
            }
            else if (path == string.Empty && query["tkn"] != null)
            {
                Write(context, 403, "application/json", "{\"error\":\"Access refused by the stand-in Galrelin feed\"}");
            }
            else
            {
                Write(context, 404, "text/plain", "Not found");
            }
        }

        private static void Write(HttpListenerContext context, int statusCode, string contentType, string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.StatusCode = statusCode;
            context.Response.ContentType = contentType;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
