/*
 * Checks that ToolConfig reads the service's registry values and falls back to defaults for absent
 * ones. It also checks that AVSS_Messaging carries strings intact in both directions over a TCP
 * stream, even past 65535 characters, and throws when a stream ends mid-message.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using AppV_SelfService;
using Xunit;

namespace PullApps.Tests
{
    public class ServiceConfigTests
    {
        [Fact]
        public void ToolConfig_ReadsSetValues_AndFallsBackForMissingOnes()
        {
            // Only these six values are written. AutoApply, Do_Unpublish, URI_Msix and AadDomain
            // stay absent so their defaults are tested: false for the flags and an empty string
            // for the text values.
            TestEnvironment.Configure("UseAD", 1, "OU", "OU=Apps,DC=contoso,DC=com", "URI_AppV", @"\\server\appv", "TimerValue", 300, "EventLogLevel", 3, "Do_RemoveMachine", 1);

            ToolConfig config = new ToolConfig();

            Assert.True(config.R_UseAD);
            Assert.Equal("OU=Apps,DC=contoso,DC=com", config.R_OU);
            Assert.Equal(@"\\server\appv", config.R_URI_AppV);
            Assert.Equal(300, config.R_TimerValue);
            Assert.Equal(3, config.R_EventLogLevel);
            Assert.True(config.R_Do_RemoveMachine);
            Assert.False(config.R_AutoApply);
            Assert.False(config.R_Do_Unpublish);
            Assert.Equal("", config.R_URI_Msix);
            Assert.Equal("", config.R_AadDomain);
        }

        [Fact]
        public async Task AVSS_Messaging_CarriesRequestAndReplyIntact_IncludingLongMessages()
        {
            // 70000 is above 65535, the largest count 16 bits can hold, so the round trip covers a
            // message past that size in each direction.
            string longArgs = new string('x', 70000);
            string request = "2^APPVADDM^http://127.0.0.1/appv/Foo^Foo.appv^" + longArgs;
            // Port 0 lets the system choose a free port, read back later from LocalEndpoint.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The server end reads first and then replies, matching the client's write-then-read
            // order; the reversed order on both ends would leave each side waiting.
            Task<string> server = Task.Run(() =>
            {
                using (TcpClient connection = listener.AcceptTcpClient())
                {
                    AVSS_Messaging serverEnd = new AVSS_Messaging(connection.GetStream());
                    string received = serverEnd.ReadString();
                    serverEnd.WriteString("OK" + longArgs);
                    return received;
                }
            });
            using (TcpClient client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                AVSS_Messaging clientEnd = new AVSS_Messaging(client.GetStream());
                clientEnd.WriteString(request);
                Assert.Equal("OK" + longArgs, clientEnd.ReadString());
            }
            // The server task returns what it read, so the request is compared only after the
            // reply has been checked.
            Assert.Equal(request, await server);
            listener.Stop();
        }

        [Fact]
        public void AVSS_Messaging_FailsOnAStreamThatEndsMidMessage()
        {
            MemoryStream written = new MemoryStream();
            new AVSS_Messaging(written).WriteString("1^APPVREMOVE^id^version");
            // The copy drops the last three bytes of a written message, so reading runs out of
            // data before the message ends.
            MemoryStream truncated = new MemoryStream(written.ToArray(), 0, (int)written.Length - 3);

            Assert.Throws<EndOfStreamException>(() => new AVSS_Messaging(truncated).ReadString());
        }
    }
}
