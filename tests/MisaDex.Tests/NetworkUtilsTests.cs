/*
 * Exercises NetworkUtils: TcpConnection framing, the gathering of a split message, disconnect
 * reports, refused connections and restarting after Stop; UdpConnection datagrams in both
 * directions; OutgoingMsgQueue's rule of one message in flight per destination; and NetUtils
 * address lookup. The handlers run on the connections' own threads and append to shared lists. The
 * asserts poll those lists through WaitFor.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using NetworkUtils;
using Xunit;

namespace MisaDex.Tests
{
    public class NetworkUtilsTests
    {
        // One character a byte, bytes above 127 included.
        static string Text(byte[] bytes)
        {
            return Encoding.GetEncoding("iso-8859-1").GetString(bytes);
        }

        // Handlers run on the connections' threads; the lists are read under their own lock.
        static void Add(List<string> list, string item)
        {
            lock (list) list.Add(item);
        }

        static bool Has(List<string> list, string item)
        {
            lock (list) return list.Contains(item);
        }

        [Fact]
        public void TcpServerAndClientExchangeFramedMessagesAndReportDisconnects()
        {
            List<string> serverGot = new List<string>(), clientGot = new List<string>();
            TcpClient serverSide = null;
            TcpConnection server = new TcpConnection((c, cl, msg) => Add(serverGot, Text(msg)),
                (c, cl, thread) => serverSide = cl, (c, cl) => Add(serverGot, "disconnected"));
            // Both sides get the same markers: 2 starts a message, 3 ends it, 4 marks a
            // disconnect, and 5 stands in the fourth place.
            server.Setup(2, 3, 4, 5);
            server.TcpPort = TestHelpers.FreePort();
            server.StartServer();
            // The assert waits until the listener shows up before the client connects.
            Assert.True(TestHelpers.WaitForTcpListener(server.TcpPort));

            TcpConnection client = new TcpConnection((c, cl, msg) => Add(clientGot, Text(msg)));
            client.Setup(2, 3, 4, 5);
            client.StartClient(IPAddress.Loopback, server.TcpPort);
            // ConnectionFailed is read as soon as StartClient returns.
            Assert.False(client.ConnectionFailed);

            Assert.True(client.Send("hello"));
            // The handler gets the markers with the text: "hello" arrives as 2, h, e, l, l, o, 3.
            Assert.True(TestHelpers.WaitFor(() => Has(serverGot, "\u0002hello\u0003")));
            // serverSide is set by the connect handler and is needed as the destination for
            // server.Send.
            Assert.True(TestHelpers.WaitFor(() => serverSide != null));
            Assert.True(server.Send("hi", serverSide));
            Assert.True(TestHelpers.WaitFor(() => Has(clientGot, "\u0002hi\u0003")));
            // SendRaw adds no markers, so the bytes 7 and 8 arrive exactly as sent.
            Assert.True(client.SendRaw(new byte[] { 7, 8 }));
            Assert.True(TestHelpers.WaitFor(() => Has(serverGot, "\u0007\u0008")));

            // The server's side has OnDisconnectEvent; the client, without one, gets the 3-byte frame.
            serverSide.Close();
            Assert.True(TestHelpers.WaitFor(() => Has(serverGot, "disconnected")));
            // That frame is start 2, disconnect 4, end 3.
            Assert.True(TestHelpers.WaitFor(() => Has(clientGot, "\u0002\u0004\u0003")));
            client.Stop();
            server.Stop();

            // Both start again after Stop.
            serverSide = null;
            server.TcpPort = TestHelpers.FreePort();
            server.StartServer();
            Assert.True(TestHelpers.WaitForTcpListener(server.TcpPort));
            client.StartClient(IPAddress.Loopback, server.TcpPort);
            Assert.True(client.Send("again"));
            Assert.True(TestHelpers.WaitFor(() => Has(serverGot, "\u0002again\u0003")));
            Assert.True(TestHelpers.WaitFor(() => serverSide != null));
            Assert.True(server.Send("back", serverSide));
            Assert.True(TestHelpers.WaitFor(() => Has(clientGot, "\u0002back\u0003")));
            client.Stop();
            server.Stop();
        }

        [Fact]
        public void TcpGathersALongMessageByCountRequiredBytes()
        {
            List<string> got = new List<string>();
            TcpClient serverSide = null;
            // A message whose first byte is 7 needs 6000 bytes before it is handed on; any other
            // message counts as complete. CountRequiredBytes is static and affects every
            // connection, so the finally block removes the counter again.
            TcpConnection.ByteCounter counter = msg => msg[0] == 7 ? 6000 : msg.Length;
            TcpConnection.CountRequiredBytes += counter;
            TcpConnection server = new TcpConnection((c, cl, msg) => Add(got, msg.Length + " bytes"), (c, cl, thread) => serverSide = cl);
            try
            {
                server.Setup(2, 3, 4, 5);
                server.TcpPort = TestHelpers.FreePort();
                server.StartServer();
                Assert.True(TestHelpers.WaitForTcpListener(server.TcpPort));
                TcpClient client = new TcpClient();
                client.Connect(IPAddress.Loopback, server.TcpPort);
                // The 6000 bytes go out as two writes of 3000, with a pause between them, so the
                // server first sees only half of the message.
                byte[] half = Enumerable.Repeat((byte)7, 3000).ToArray();
                client.GetStream().Write(half, 0, half.Length);
                // The condition never holds, so this only pumps messages and waits 300 ms.
                TestHelpers.WaitFor(() => false, 300);
                client.GetStream().Write(half, 0, half.Length);
                Assert.True(TestHelpers.WaitFor(() => Has(got, "6000 bytes")));
                // A single entry shows that the two halves were handed on together as one message,
                // not separately.
                Assert.Single(got);
                client.Close();
            }
            finally
            {
                TcpConnection.CountRequiredBytes -= counter;
                server.Stop();
            }
        }

        [Fact]
        public void TcpRefusedConnectionSetsConnectionFailed()
        {
            TcpConnection client = new TcpConnection((c, cl, msg) => { });
            client.Setup(2, 3, 4, 5);
            // Nothing listens on the free port, so the connection is refused.
            client.StartClient("localhost", TestHelpers.FreePort());
            Assert.True(client.ConnectionFailed);
            Assert.False(client.Send("lost"));

            // This name cannot be resolved, so here the failure comes from the lookup rather than
            // from a refusal.
            client.StartClient("update-server.example", TestHelpers.FreePort());
            Assert.True(client.ConnectionFailed);
        }

        [Fact]
        public void UdpServerAndClientExchangeDatagramsBothWays()
        {
            List<string> serverGot = new List<string>(), clientGot = new List<string>();
            int serverPort = TestHelpers.FreePort(), clientPort = TestHelpers.FreePort();
            // Both sides get the same pair of ports; the server binds UdpServerPort, as the in-use
            // test below relies on.
            UdpConnection server = new UdpConnection(UdpConnection.UdpPurposes.UdpServer) { UdpServerPort = serverPort, UdpClientPort = clientPort };
            UdpConnection client = new UdpConnection(UdpConnection.UdpPurposes.UdpClient) { UdpServerPort = serverPort, UdpClientPort = clientPort };
            server.Start((c, cl, msg) => Add(serverGot, Text(msg)));
            // The client sends only after the server's socket is bound, so the first datagram has
            // somewhere to go.
            Assert.True(TestHelpers.WaitFor(() => IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(e => e.Port == serverPort)));
            client.Start((c, cl, msg) => Add(clientGot, Text(msg)));

            client.SendData("hello");
            Assert.True(TestHelpers.WaitFor(() => Has(serverGot, "hello")));
            server.SendData("hi");
            Assert.True(TestHelpers.WaitFor(() => Has(clientGot, "hi")));
            client.SendData((byte)200);
            Assert.True(TestHelpers.WaitFor(() => Has(serverGot, "\u00c8")));

            // Stop reports a disconnect, three zero bytes, and hands on no datagram again.
            client.Stop();
            server.Stop();
            Assert.True(TestHelpers.WaitFor(() => Has(serverGot, "\0\0\0")));
            Assert.False(TestHelpers.WaitFor(() => { lock (serverGot) return serverGot.Count(m => m == "\u00c8") > 1; }, 300));

            // Both start again after Stop.
            server.Start(null);
            Assert.True(TestHelpers.WaitFor(() => IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(e => e.Port == serverPort)));
            client.Start(null);
            client.SendData("again");
            Assert.True(TestHelpers.WaitFor(() => Has(serverGot, "again")));
            client.Stop();
            server.Stop();
        }

        [Fact]
        public void UdpClientSendsToTheServerEndpointItWasGiven()
        {
            // The server is on another address than the client's own 127.0.0.1.
            using (UdpClient peer = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0)))
            {
                UdpConnection client = new UdpConnection(UdpConnection.UdpPurposes.UdpClient) { UdpClientPort = TestHelpers.FreePort() };
                // The endpoint given to Start is where the client sends; binding the peer to port
                // 0 let the system choose its port.
                client.Start((c, cl, msg) => { }, (IPEndPoint)peer.Client.LocalEndPoint);
                client.SendData("hello");
                // The timeout makes a lost datagram fail the test with an exception instead of
                // hanging it.
                peer.Client.ReceiveTimeout = 5000;
                IPEndPoint from = null;
                Assert.Equal("hello", Text(peer.Receive(ref from)));
                client.Stop();
            }
        }

        [Fact]
        public void UdpServerOnAPortInUseSetsConnectionFailed()
        {
            // Mono shares a port between sockets that allow it: this one does not.
            using (UdpClient other = new UdpClient { ExclusiveAddressUse = true })
            {
                other.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
                UdpConnection server = new UdpConnection(UdpConnection.UdpPurposes.UdpServer) { UdpServerPort = ((IPEndPoint)other.Client.LocalEndPoint).Port };
                server.Start((c, cl, msg) => { });
                // The failure shows up only after Start returns, so the test polls for it.
                Assert.True(TestHelpers.WaitFor(() => server.ConnectionFailed));
            }
        }

        [Fact]
        public void OutgoingMsgQueueKeepsOneMessageInFlightPerDestination()
        {
            List<string> sent = new List<string>();
            // The callback records each message when the queue sends it; ids 1 to 3 go to a and 4
            // to b.
            OutgoingMsgQueue queue = new OutgoingMsgQueue((owner, item) => sent.Add((string)item.Msg), this);
            TcpClient a = new TcpClient(), b = new TcpClient();
            queue.Add("a1", 1, a);
            queue.Add("a2", 2, a);
            queue.Add("a3", 3, a);
            queue.Add("b1", 4, b);
            // Only the first message for each destination goes out at once; a2 and a3 wait behind
            // a1.
            Assert.Equal(new[] { "a1", "b1" }, sent);

            // The ack for id 1 frees destination a, so a2 is sent next.
            queue.ProcessAck(1);
            Assert.Equal(new[] { "a1", "b1", "a2" }, sent);

            // After a's messages are dropped, the ack for id 2 sends nothing, so a3 is never sent;
            // b2 waits until the ack for id 4.
            queue.RemoveAllMsgsForDest(a);
            queue.ProcessAck(2);
            queue.Add("b2", 5, b);
            queue.ProcessAck(4);
            Assert.Equal(new[] { "a1", "b1", "a2", "b2" }, sent);
        }

        [Fact]
        public void GetIpAddressFromStringTakesLocalhostLiteralsAndNames()
        {
            // "localhost" gives the loopback address, a literal is parsed, and a name that cannot
            // be resolved gives null instead of throwing.
            Assert.Equal(IPAddress.Loopback, NetUtils.GetIpAddressFromString("localhost"));
            Assert.Equal(IPAddress.Parse("10.1.2.3"), NetUtils.GetIpAddressFromString("10.1.2.3"));
            Assert.Null(NetUtils.GetIpAddressFromString("update-server.example"));
        }
    }
}
