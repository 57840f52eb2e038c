/*
 * Collects details about the running process and a caught exception, turns them into JSON and
 * posts them to a crash-log endpoint. TrackErrorWithResult fills an appInfo from Environment and
 * entry-assembly data, serializes it, and passes the JSON string to SendStringToApiAsync.
 * SendStringToApiAsync wraps that string as the message of an ErrorReport carrying the app GUID
 * and version, and posts the wrapper as JSON. The endpoint is the RALSATO_API_URL environment
 * variable when set, else the built-in constant.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Net;
using System.Xml;
using Newtonsoft.Json;
using System.IO;

namespace EvreTec
{
    using System.Threading.Tasks;

    /// <summary>
    /// Snapshot of process and environment details plus the exception; the whole object becomes the
    /// message string of an ErrorReport.
    /// </summary>
    public class appInfo
    {
        public appInfo()
        {
        }
        public string EvreTec { get; set; }
        /// <summary>
        /// Holds the entry assembly's version string, not the assembly itself.
        /// </summary>
        public string GetEntryAssembly { get; set; }
        public string OSVersion { get; set; }
        public string MachineName { get; set; }
        public string UserName { get; set; }
        public int ProcessorCount { get; set; }
        public bool Is64BitProcess { get; set; }
        public string CurrentDirectory { get; set; }
        public string SystemDirectory { get; set; }
        /// <summary>
        /// Set by GetVersion: the manifest version when one is found, else the runtime version.
        /// </summary>
        public string Version { get; set; }
        /// <summary>
        /// Set to the entry assembly's simple name, not the process command line.
        /// </summary>
        public string CommandLine { get; set; }
        public string StackTrace { get; set; }
        public string Message { get; set; }
    }

    public static class Crashes
    {
        private const string RalsatoApiUrl = "https://crashlogs.example/Api/Apps/LogInfo";

        /// <summary>
        /// Completes only after a POST gets a response without throwing. Any exception, including
        /// the one GetResponse raises for an error status, waits ten seconds and repeats the same
        /// report until it succeeds.
        /// </summary>
        public static async Task SendStringToApiAsync(string url, string data, Guid AppId)
        {
            var er = new ErrorReport();
            er.appGuid = AppId;
            // Falls back to a fixed string when there is no entry assembly or it carries no
            // version.
            er.appVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "Inconnue";

            er.message = data;
            er.logKind = "0";
            var sent = false;

            // Runs the blocking WebRequest calls and sleeps on a thread-pool thread, while
            // awaiting still holds the caller until delivery succeeds.
            await Task.Run(async () =>
            {
                while (!sent)
                {
                    try
                    {
                        string json = JsonConvert.SerializeObject(er);
                        byte[] byteArray = Encoding.UTF8.GetBytes(json);

                        var httpWebRequest = WebRequest.Create(url);
                        httpWebRequest.Method = "POST";
                        httpWebRequest.ContentType = "application/json";
                        // Must be set before GetRequestStream and must equal the number of bytes
                        // written.
                        httpWebRequest.ContentLength = byteArray.Length;

                        using (var requestStream = httpWebRequest.GetRequestStream())
                        {
                            requestStream.Write(byteArray, 0, byteArray.Length);
                        }

                        // Getting a response is the only success signal; the body is never read.
                        using (var httpResponse = httpWebRequest.GetResponse())
                        {
                            sent = true;
                        }
                    }
                    catch (Exception)
                    {
                        System.Threading.Thread.Sleep(10000);
                    }
                }
            });
        }

        public static void SetAppGuid(string guid)
        {
        }

        public static async Task TrackError(Exception ex, Guid AppId)
        {
            // Discards the success flag.
            await TrackErrorWithResult(ex, AppId);
        }

        /// <summary>
        /// Returns true once delivery finishes and false if building or serializing the report
        /// throws; for example, a null ex fails at ex.StackTrace and yields false.
        /// </summary>
        public static async Task<bool> TrackErrorWithResult(Exception ex, Guid AppId)
        {
            try
            {
                var info = new appInfo
                {
                    EvreTec = AppDomain.CurrentDomain.FriendlyName,
                    GetEntryAssembly = Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "Inconnue",
                    OSVersion = Environment.OSVersion.ToString(),
                    MachineName = Environment.MachineName,
                    UserName = Environment.UserName,
                    ProcessorCount = Environment.ProcessorCount,
                    Is64BitProcess = Environment.Is64BitProcess,
                    CurrentDirectory = Environment.CurrentDirectory,
                    SystemDirectory = Environment.SystemDirectory,
                    CommandLine = EntryAssemblyName(),
                    Version = GetVersion(),
                    StackTrace = ex.StackTrace ?? "No stack trace available",
                    Message = ex.Message
                };

                string jsonData = JsonConvert.SerializeObject(info);
                // Any non-null value of the variable, even an empty one, replaces the constant.
                await SendStringToApiAsync(Environment.GetEnvironmentVariable("RALSATO_API_URL") ?? RalsatoApiUrl, jsonData, AppId);
                return true;
            }
            catch
            {
                return false;
            }
        }
        private static string EntryAssemblyName()
        {
            // Yields null when there is no managed entry assembly.
            return Assembly.GetEntryAssembly()?.GetName().Name;
        }

        /// <summary>
        /// Starts from the CLR version and uses the manifest's version attribute instead when it
        /// can be read; any failure keeps the CLR version.
        /// </summary>
        private static string GetVersion()
        {
            string _Version = Environment.Version.ToString();
            try
            {
                if (Assembly.GetEntryAssembly() != null)
                {
                    // Needs the manifest
                    if (System.IO.File.Exists(Assembly.GetEntryAssembly().Location.Replace(".dll", ".exe") + ".manifest"))
                    {
                        XmlDocument _doc = new XmlDocument();
                        // A null resolver stops Load from fetching external DTDs or entities.
                        _doc.XmlResolver = null;
                        _doc.Load(Assembly.GetEntryAssembly().Location.Replace(".dll", ".exe") + ".manifest");
                        // Reads the first child of the second top-level node; a missing node or
                        // attribute throws and is swallowed below.
                        _Version = _doc.ChildNodes[1].FirstChild.Attributes["version"].InnerText;
                    }
                }
            }
            catch
            {
            }
            return _Version;
        }

    }



    /// <summary>
    /// Posted body; no naming settings are passed to the serializer, so the lowercase property
    /// names become the JSON keys.
    /// </summary>
    public class ErrorReport
    {
        public string message { get; set; }
        public Guid appGuid { get; set; }
        public string appVersion { get; set; }
        public string logKind { get; set; }

    }
}
