// Stand-in for the Ralsato crash-log API, which can't be reached from here: takes the ErrorReports
// that EvreTec's Crashes posts to /Api/Apps/LogInfo and prints each one to standard output.
using System;
using System.IO;
using System.Net;
using System.Text.Json;

namespace CrashLogServer
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://127.0.0.1:5080/");
            listener.Start();
            Console.WriteLine("Crash-log API stand-in listening on " + string.Join(" ", listener.Prefixes));
            while (true)
            {
                var context = listener.GetContext();
                context.Response.StatusCode = Handle(context.Request);
                context.Response.Close();
            }
        }

        private static int Handle(HttpListenerRequest request)
        {
            if (request.HttpMethod != "POST" || request.Url.AbsolutePath != "/Api/Apps/LogInfo")
            {
                return 404;
            }
            string body = new StreamReader(request.InputStream).ReadToEnd();
            try
            {
                var report = JsonDocument.Parse(body).RootElement;
                Console.WriteLine("appGuid: " + report.GetProperty("appGuid").GetGuid()
                    + " | appVersion: " + report.GetProperty("appVersion").GetString()
                    + " | logKind: " + report.GetProperty("logKind").GetString()
                    + " | message: " + report.GetProperty("message").GetString());
                return 200;
            }
            catch (Exception)
            {
                return 400;
            }
        }
    }
}
