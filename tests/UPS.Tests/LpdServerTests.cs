/*
 * Runs an LpdServer on a free loopback port and checks it against raw LPD sessions. Each session
 * is sent whole and the sending side is then closed. Each test checks two things: the zero-byte
 * acknowledgements the server returned, and the names and contents of the files it spooled. Every
 * test instance gets its own spool directory and server, which Dispose stops and deletes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using LPD;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UPS.Tests
{
    public class LpdServerTests : IDisposable
    {
        /// <summary>
        /// These are LPD control lines: H is the host, P the user, l a data file to print, and N
        /// the source name; the P value names the user in spooled file names.
        /// </summary>
        private const string Control = "Hlocalhost\nPbob\nldfA001localhost\nNmemo.txt\n";
        private const string Data = "memo body\n";

        /// <summary>
        /// A new GUID per test instance keeps each test's spool files apart.
        /// </summary>
        private readonly string _spoolDir = Path.Combine(Path.GetTempPath(), "ups-tests-" + Guid.NewGuid().ToString("N"));
        private readonly int _port;
        private readonly LpdServer _server;

        public LpdServerTests()
        {
            // Binding port 0 makes the OS pick an unused port; the listener is stopped so the
            // server can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _server = new LpdServer(_spoolDir, _port);
            Assert.True(_server.Start());
        }

        public void Dispose()
        {
            _server.Stop();
            Directory.Delete(_spoolDir, true);
        }

        // Sends a whole LPD session, closes the sending side and returns every byte the server answered.
        internal static byte[] Exchange(int port, string request)
        {
            using (var client = new TcpClient("127.0.0.1", port))
            using (var response = new MemoryStream())
            {
                client.ReceiveTimeout = 10000;
                var bytes = Encoding.ASCII.GetBytes(request);
                client.GetStream().Write(bytes, 0, bytes.Length);
                // Closing the send side gives the server end-of-stream, which the streaming-length
                // test needs; CopyTo then returns only when the server closes the connection.
                client.Client.Shutdown(SocketShutdown.Send);
                client.GetStream().CopyTo(response);
                return response.ToArray();
            }
        }

        internal static string ReceiveFile(char subcommand, string name, string content)
        {
            return subcommand + content.Length.ToString() + " " + name + "\n" + content + "\0";
        }

        // Spool file names without their timestamp, which is everything before the first '#'.
        internal static string[] Spooled(string spoolDir)
        {
            // Substring keeps the '#' itself; sorting makes the result independent of the order
            // the server wrote the files.
            return Directory.GetFiles(spoolDir).Select(f => Path.GetFileName(f)).Select(f => f.Substring(f.IndexOf('#'))).OrderBy(f => f).ToArray();
        }

        [Fact]
        public void DataFileFirst_GetsEveryAckAndTheUserOfTheControlFile()
        {
            // The data file is sent before the control file that names its user.
            byte[] response = Exchange(_port, "\u0002office\n" + ReceiveFile('\u0003', "dfA001localhost", Data) + ReceiveFile('\u0002', "cfA001localhost", Control));

            // One ack for the receive-job command, then two for each file, one after its header
            // and one after its content: 1 + 2 + 2 = 5.
            Assert.Equal(new byte[5], response);
            // The data file is still spooled under "bob", and a ".done" marker sits beside it.
            Assert.Equal(new[] { "#office#bob#CTRL#cfA001localhost", "#office#bob#DATA#dfA001localhost", "#office#bob#DATA#dfA001localhost.done" }, Spooled(_spoolDir));
            Assert.Equal(Data, File.ReadAllText(Directory.GetFiles(_spoolDir, "*#DATA#dfA001localhost").Single()));
        }

        [Fact]
        public void WindowsStreamingLength_ReadsUntilTheClientCloses()
        {
            string payload = new string('x', 300000) + "end";
            // The declared count is far larger than the payload and no closing zero byte is sent,
            // so the server must stop at the client's close.
            byte[] response = Exchange(_port, "\u0002lp\n\u0003125899906843000 dfA001localhost\n" + payload);

            // The three acks are for the command, the header and the end of the data.
            Assert.Equal(new byte[3], response);
            Assert.Equal(new[] { "#lp#unknown#DATA#dfA001localhost", "#lp#unknown#DATA#dfA001localhost.done" }, Spooled(_spoolDir));
            Assert.Equal(payload, File.ReadAllText(Directory.GetFiles(_spoolDir, "*#DATA#dfA001localhost").Single()));
        }

        [Fact]
        public void BlankQueueAndMissingPLine_SpoolUnderTheDefaults()
        {
            // The queue name is empty and the control file has no P line.
            byte[] response = Exchange(_port, "\u0002\n" + ReceiveFile('\u0002', "cfA001localhost", "Hlocalhost\n"));

            Assert.Equal(new byte[3], response);
            Assert.Equal(new[] { "#lp#unknown#CTRL#cfA001localhost" }, Spooled(_spoolDir));
        }

        [Theory]
        [InlineData("\u0004lp\n", 0)]
        [InlineData("\u0002lp\n\u0002cfA001localhost\n", 1)]
        public void UnsupportedCommandOrHeaderWithoutLength_GetsNoAckAndSpoolsNothing(string request, int acks)
        {
            // Command code 4 gets no ack. A header with no byte count gets none either, after the
            // one ack for the receive-job command.
            Assert.Equal(new byte[acks], Exchange(_port, request));
            Assert.Empty(Directory.GetFiles(_spoolDir));
        }
    }
}
