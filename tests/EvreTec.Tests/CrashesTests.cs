/*
 * Tests Crashes against a local HttpListener. StartListener binds a free loopback port and points
 * RALSATO_API_URL at it. Receive accepts one request, reads its body and answers with the given
 * status. Each test starts a Crashes call and checks that it is still pending before the listener
 * answers. It then checks the posted ErrorReport JSON.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xunit;

namespace EvreTec.Tests
{
    // One class, so that these tests, which share RALSATO_API_URL, never run in parallel.
    public class CrashesTests
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task TrackErrorWithResultPostsReport(bool thrown)
        {
            var listener = StartListener(out _);
            var appId = Guid.NewGuid();
            Exception ex = new InvalidOperationException("disk full");
            // Throwing gives the exception a StackTrace, which the report must carry. The unthrown
            // exception has a null StackTrace, and for it the test expects the text "No stack
            // trace available".
            if (thrown)
            {
                try
                {
                    throw ex;
                }
                catch (Exception caught)
                {
                    ex = caught;
                }
            }

            var result = Crashes.TrackErrorWithResult(ex, appId);
            // No response has been sent yet, so the report task must still be waiting on the
            // server.
            Assert.False(result.IsCompleted);

            var report = JsonConvert.DeserializeObject<ErrorReport>((await Receive(listener, 200)).Body);
            // After the 200 answer, the task must finish within 30 seconds with true.
            Assert.True(await result.WaitAsync(TimeSpan.FromSeconds(30)));
            listener.Stop();
            Assert.Equal(appId, report.appGuid);
            Assert.Equal("0", report.logKind);
            // The report's message field is itself JSON, so it is deserialized a second time into
            // appInfo.
            var info = JsonConvert.DeserializeObject<appInfo>(report.message);
            Assert.Equal("disk full", info.Message);
            Assert.Equal(thrown ? ex.StackTrace : "No stack trace available", info.StackTrace);
        }

        [Fact]
        public async Task SendStringToApiAsyncRetriesUntilTaken()
        {
            var listener = StartListener(out string url);
            var appId = Guid.NewGuid();

            var send = Crashes.SendStringToApiAsync(url, "hello log", appId);

            // The 500 answer must not end the send: the task stays pending, and a second request
            // follows.
            var first = await Receive(listener, 500);
            Assert.False(send.IsCompleted);
            Assert.Equal("application/json", first.Request.ContentType);
            Assert.Equal("/Api/Apps/LogInfo", first.Request.Url.AbsolutePath);
            var report = JsonConvert.DeserializeObject<ErrorReport>(first.Body);
            Assert.Equal("hello log", report.message);
            Assert.Equal(appId, report.appGuid);
            var second = await Receive(listener, 200);
            await send.WaitAsync(TimeSpan.FromSeconds(30));
            listener.Stop();
            // Equal bodies show that the retry resends the same report unchanged.
            Assert.Equal(first.Body, second.Body);
        }

        private static HttpListener StartListener(out string url)
        {
            // Port 0 lets the OS pick a free port. The probe is stopped so that HttpListener can
            // bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            url = "http://127.0.0.1:" + port + "/Api/Apps/LogInfo";
            // TrackErrorWithResult takes no URL argument, so the first test only sets this
            // variable.
            Environment.SetEnvironmentVariable("RALSATO_API_URL", url);
            return listener;
        }

        private static async Task<(HttpListenerRequest Request, string Body)> Receive(HttpListener listener, int status)
        {
            // The 30-second WaitAsync turns a request that never arrives into a TimeoutException
            // instead of a hung test.
            var context = await listener.GetContextAsync().WaitAsync(TimeSpan.FromSeconds(30));
            // The body is read before the response is closed, because closing ends the exchange
            // with the client.
            string body = new StreamReader(context.Request.InputStream).ReadToEnd();
            context.Response.StatusCode = status;
            context.Response.Close();
            return (context.Request, body);
        }
    }
}
