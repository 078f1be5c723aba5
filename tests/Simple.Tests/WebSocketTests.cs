/*
 * Runs a Session over a real loopback TCP pair. The constructor wraps the accepted server socket
 * in a Session with id 7 and queues every Sending event it raises. Tests then write masked client
 * frames or read raw bytes at the client end. Dispose closes the client, the session and the
 * listener in that order. One test also converts event arguments to their string form and back,
 * and builds an online list.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Simple.WebSocket;
using Xunit;

namespace Simple.Tests
{
    public class WebSocketTests : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly TcpClient client = new TcpClient();
        private readonly Session session;
        private readonly BlockingCollection<WebSocketEventArgs> raised = new BlockingCollection<WebSocketEventArgs>();

        public WebSocketTests()
        {
            listener.Start();
            client.Connect((IPEndPoint)listener.LocalEndpoint);
            // Without this five-second timeout, Read could block forever if the expected bytes
            // never arrive.
            client.ReceiveTimeout = 5000;
            session = new Session(7, listener.AcceptSocket());
            // The handler is attached before Start, so events from the first frame received
            // already reach the queue.
            session.Sending += (sender, e) => raised.Add(e);
            session.Start();
        }

        public void Dispose()
        {
            client.Close();
            session.Shutdown();
            listener.Stop();
        }

        // A browser's frame: FIN, text, masked payload.
        private void SendFrame(string text)
        {
            byte[] payload = Encoding.UTF8.GetBytes(text);
            byte[] mask = { 0x12, 0x34, 0x56, 0x78 };
            // A payload under 126 bytes puts its length in the second byte, together with the mask
            // bit. A longer payload uses the marker 126 followed by a 16-bit big-endian length, so
            // 3000 bytes give 0x0B, 0xB8.
            var head = payload.Length < 126 ? new byte[] { 0x81, (byte)(0x80 | payload.Length) }
                : new byte[] { 0x81, 0x80 | 126, (byte)(payload.Length >> 8), (byte)payload.Length };
            var frame = head.Concat(mask)
                .Concat(payload.Select((b, i) => (byte)(b ^ mask[i % 4]))).ToArray();
            client.GetStream().Write(frame, 0, frame.Length);
        }

        private WebSocketEventArgs Next()
        {
            WebSocketEventArgs e;
            // TryTake waits at most five seconds and fails the test if no event arrives, instead
            // of blocking.
            Assert.True(raised.TryTake(out e, 5000), "no Sending event");
            return e;
        }

        private byte[] Read(int count)
        {
            var data = new byte[count];
            // A stream read may return fewer bytes than requested, so the loop adds them up until
            // count is reached.
            for (int got = 0; got < count; )
                got += client.GetStream().Read(data, got, count - got);
            return data;
        }

        [Fact]
        public void LoginMessageAndLogout()
        {
            SendFrame("{\"Command\":\"LIN\",\"Content\":\"alice\"}");
            var login = Next();
            Assert.Equal("LIN", login.Command);
            Assert.Equal(7, login.From);
            Assert.Same(session, login.Users.Single());
            Assert.Equal("alice", session.UserID);

            SendFrame("{\"Command\":\"MSG\",\"To\":3,\"Content\":\"你好\"}");
            var msg = Next();
            Assert.Equal(new object[] { "MSG", 7, 3, "你好" }, new object[] { msg.Command, msg.From, msg.To, msg.Content });

            // Text that is not JSON is expected to raise an OUT event, the same as the BYE command
            // further down.
            SendFrame("not json");
            Assert.Equal("OUT", Next().Command);
            string longText = new string('x', 3000);
            SendFrame("{\"Command\":\"MSG\",\"Content\":\"" + longText + "\"}");
            Assert.Equal(longText, Next().Content);

            SendFrame("{\"Command\":\"BYE\"}");
            Assert.Equal("OUT", Next().Command);

            // Closing the client's sending side ends the session's input, which must raise a last
            // OUT event from session 7.
            client.Client.Shutdown(SocketShutdown.Send);
            var closed = Next();
            Assert.Equal("OUT", closed.Command);
            Assert.Equal(7, closed.From);
        }

        [Fact]
        public void SendResponseAndShutdown()
        {
            session.Send("hi");
            Assert.Equal(new byte[] { 0x81, 2, (byte)'h', (byte)'i' }, Read(4));

            string longText = new string('x', 300);
            session.Send(longText);
            // The length 300 is sent as the marker 126 followed by 1 and 44, because 1*256+44 =
            // 300.
            Assert.Equal(new byte[] { 0x81, 126, 1, 44 }, Read(4));
            Assert.Equal(longText, Encoding.UTF8.GetString(Read(300)));

            // Raw bytes and Response text must appear on the wire exactly as given, with no frame
            // header.
            session.Send(new byte[] { 1, 2, 3 });
            Assert.Equal(new byte[] { 1, 2, 3 }, Read(3));
            session.Response("HTTP/1.1 101\r\n");
            Assert.Equal("HTTP/1.1 101\r\n", Encoding.UTF8.GetString(Read(14)));

            session.Shutdown();
            // A read that returns zero bytes shows that Shutdown closed the server side.
            Assert.Equal(0, client.GetStream().Read(new byte[1], 0, 1));
        }

        [Fact]
        public void EventArgsJsonAndOnlineList()
        {
            var args = new WebSocketEventArgs { Command = "MSG", From = 1, To = 2, Content = "a\"b" };
            var back = new WebSocketEventArgs(args.ToString());
            Assert.Equal(new object[] { "MSG", 1, 2, "a\"b" }, new object[] { back.Command, back.From, back.To, back.Content });

            var other = new Session { SessionID = 9, UserID = "bob" };
            var online = new WebSocketEventArgs(7, new Hashtable { { 7, session }, { 9, other } });
            Assert.Equal("OLN", online.Command);
            Assert.Equal(7, online.To);
            Assert.Equal(new[] { 7, 9 }, online.Users.Select(u => u.SessionID).OrderBy(i => i));
        }
    }
}
