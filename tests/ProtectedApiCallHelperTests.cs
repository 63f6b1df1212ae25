/*
 * Calls ProtectedApiCallHelper against a one-shot HttpListener on a free loopback port. The tests
 * check that a JSON body with status 200 reaches the callback with the token sent as the
 * Authorization header, and that an error status leaves the callback uncalled.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using AadIfLibrary;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PullApps.Tests
{
    public class ProtectedApiCallHelperTests
    {
        // answers one request with the status and body given, and hands back the request's Authorization header
        private static async Task<JObject> CallAgainst(int status, string body, string[] authorization)
        {
            int port = TestEnvironment.FreePort();
            string url = "http://127.0.0.1:" + port + "/beta/groups/";
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(url);
            listener.Start();
            // The server side runs on a background task because this thread awaits the helper;
            // GetContext blocks until that single request arrives.
            Task server = Task.Run(() =>
            {
                HttpListenerContext context = listener.GetContext();
                // A one-element array lets the server task pass the header out to the caller.
                authorization[0] = context.Request.Headers["Authorization"];
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            });
            // received stays null unless the callback runs, which the error test asserts.
            JObject received = null;
            await new ProtectedApiCallHelper(new HttpClient()).CallWebApiAndProcessResultASync(url, "token123", r => received = r);
            // Awaiting the server task after the call surfaces any exception it threw, and the
            // listener closes only after the response is sent.
            await server;
            listener.Close();
            return received;
        }

        [Fact]
        public async Task SuccessfulJsonAnswer_ReachesTheCallback()
        {
            string[] authorization = new string[1];
            JObject result = await CallAgainst(200, "{\"value\":[{\"displayName\":\"App1\",\"description\":\"AppSecurityGroup\"}]}", authorization);

            Assert.Equal("App1", (string)result["value"][0]["displayName"]);
            // The expected header is the lower-case scheme "bearer", a space, then the token
            // exactly as given.
            Assert.Equal("bearer token123", authorization[0]);
        }

        [Fact]
        public async Task ErrorStatus_DoesNotCallTheCallback()
        {
            Assert.Null(await CallAgainst(403, "{\"error\":\"Forbidden\"}", new string[1]));
        }
    }
}
