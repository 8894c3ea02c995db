/*
 * Drives one TcpIpConnection client against a loopback TcpListener through eight stages. These are
 * connect, a polling read, a 5000-byte stream, event delivery back to the client, a local
 * disconnect, a reconnect followed by a close from the peer, a peer reset during a send, and a
 * refused connect. The same client object and handlers are reused throughout, so its events must
 * fire again after each reconnect. The AutoResetEvent connected is set by both NotifyConnected and
 * NotifyDataReceived, and each wait consumes one of those signals.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Cardinal.Io;
using Xunit;

namespace Cardinal.Io.Tests
{
    public class TcpIpConnectionTests
    {
        [Fact]
        public void ConnectsExchangesDisconnectsAndReconnects()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // Port 0 lets the system pick a free port, which is read back here for the client.
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;

            TcpIpConnection client = new TcpIpConnection("127.0.0.1", port, false);
            client.Name = "client";
            AutoResetEvent connected = new AutoResetEvent(false), clientDown = new AutoResetEvent(false), serverDown = new AutoResetEvent(false);
            string connectedName = null;
            DataReceivedEventArgs received = null;
            client.NotifyConnected += (s, e) => { connectedName = e.ConnectionName; connected.Set(); };
            client.NotifyDisconnected += (s, e) => clientDown.Set();
            client.NotifyDataReceived += (s, e) => { received = e; connected.Set(); };

            client.Connect();
            // AcceptSocket blocks until the client's connect arrives. true makes this end read
            // through ReadData, as the next stage uses it.
            TcpIpConnection server = new TcpIpConnection(listener.AcceptSocket(), true);
            server.NotifyDisconnected += (s, e) => serverDown.Set();
            Assert.True(connected.WaitOne(5000));
            Assert.Equal("client", connectedName);
            Assert.Equal(((IPEndPoint)listener.LocalEndpoint).ToString(), client.GetRemoteEndpoint());

            // data to the polling end: -1 for a buffer that is too small, the data on the next call
            client.WriteData(Encoding.ASCII.GetBytes("xhellox"), 1, 5);
            // Asks for 5 bytes, so a 6-byte buffer at offset 2 has room for 4 and must give -1,
            // then a 16-byte buffer gets all 5.
            Assert.Equal("hello", Polling.Read(server, 5));
            byte[] buffer = new byte[5000];
            // With nothing pending, ReadData returns 0 rather than blocking.
            Assert.Equal(0, server.ReadData(ref buffer, 0));

            // data that keeps coming while the polling end reads it
            new Thread(() => { for (int i = 0; i < 5000; i++) { client.WriteData(new byte[] { (byte)i }, 0, 1); if (i % 10 == 0) Thread.Sleep(1); } }).Start();
            List<byte> all = new List<byte>();
            // Each ReadData fills the 5000-byte buffer from index 0 and returns a count, and Take
            // copies just that many. The loop stops at 5000 bytes or after 5 s.
            for (Stopwatch watch = Stopwatch.StartNew(); all.Count < 5000 && watch.ElapsedMilliseconds < 5000; )
                all.AddRange(buffer.Take(server.ReadData(ref buffer, 0)));
            // (byte)i wraps, so the expected stream is 0 to 255 repeated; any lost, doubled or
            // reordered byte between reads fails here.
            Assert.Equal(Enumerable.Range(0, 5000).Select(i => (byte)i), all);

            // data to the event end
            server.WriteData(Encoding.ASCII.GetBytes("world"), 0, 5);
            // This signal comes from NotifyDataReceived, not NotifyConnected.
            Assert.True(connected.WaitOne(5000));
            Assert.Equal("world", Encoding.ASCII.GetString(received.ReceivedData));
            Assert.Equal("client", received.ConnectionName);

            // a local disconnect ends both sides
            client.Disconnect();
            Assert.True(clientDown.WaitOne(5000));
            // Disconnecting one end must also raise NotifyDisconnected on the accepted end.
            Assert.True(serverDown.WaitOne(5000));
            Assert.False(client.Connected);
            Assert.False(server.Connected);

            // connect again, then the peer closes
            client.Connect();
            server = new TcpIpConnection(listener.AcceptSocket(), false);
            // This wait consumes NotifyConnected for the second connect on the same client object.
            Assert.True(connected.WaitOne(5000));
            Assert.True(client.Connected);
            server.Disconnect();
            // The accepted end's Disconnect must be seen by the client as a disconnect.
            Assert.True(clientDown.WaitOne(5000));
            Assert.False(client.Connected);

            // the peer resets while a send that it does not read is still going
            client.Connect();
            Socket peer = listener.AcceptSocket();
            Assert.True(connected.WaitOne(5000));
            // 1 << 24 = 16,777,216 bytes, which the peer never reads, so the send is still going
            // when the reset arrives.
            client.WriteData(new byte[1 << 24], 0, 1 << 24);
            Thread.Sleep(200);
            // Linger enabled with a zero timeout makes Close reset the connection instead of
            // closing it normally.
            peer.LingerState = new LingerOption(true, 0);
            peer.Close();
            Assert.True(clientDown.WaitOne(5000));
            Assert.False(client.Connected);

            // a refused connect leaves it disconnected
            listener.Stop();
            client.Connect();
            // No event is awaited for a refused connect. After 500 ms the client must still report
            // that it is not connected.
            Thread.Sleep(500);
            Assert.False(client.Connected);
        }
    }
}
