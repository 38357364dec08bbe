/*
 * Tests the relay server and its length-prefixed Protocol over loopback TCP. StartRelay finds a
 * free port by binding a probe listener to port 0 and releasing it, then runs a Server on that
 * port. Connect binds each client to a chosen loopback address, because the relay tells clients
 * apart by address. A frame is the target's four address bytes followed by the payload, and the
 * receiver gets the sender's four address bytes in front of that payload. Short sleeps give the
 * relay time to accept connections before frames are sent.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DalnoVo.Logging;
using DalnoVo.Networking.TCP;
using DalnoVo.Networking.TCP.Relay;
using Xunit;

public class RelayTests {
    private static int StartRelay() {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // A thread of its own: the relays of earlier cases keep the pool's threads
        new Thread(() => new Server(new Logger("RelayTest", false, true), (ushort)port, 5)) { IsBackground = true }.Start();
        // Gives the server time to start listening before the first Connect.
        Thread.Sleep(300);
        return port;
    }

    private static TcpClient Connect(string from, int port) {
        // Port 0 lets the system pick the local port; only the local address matters.
        TcpClient client = new TcpClient(new IPEndPoint(IPAddress.Parse(from), 0));
        client.Connect(IPAddress.Loopback, port);
        client.ReceiveTimeout = 2000;
        // Gives the relay time to register the client under its address before frames are sent.
        Thread.Sleep(200);
        return client;
    }

    private static byte[] Frame(string to, byte[] data) {
        return IPAddress.Parse(to).GetAddressBytes().Concat(data).ToArray();
    }

    [Fact]
    public void RelaysByAddressWithSenderInFront() {
        int port = StartRelay();
        TcpClient a = Connect("127.0.0.2", port);
        TcpClient b = Connect("127.0.0.3", port);

        // A frame to an address with no client must not disturb the frames that follow it from the
        // same sender.
        Protocol.Write(a.GetStream(), Frame("127.0.0.9", new byte[] { 9 }));
        Protocol.Write(a.GetStream(), Frame("127.0.0.3", new byte[] { 1, 2, 3 }));
        Assert.Equal(new byte[] { 127, 0, 0, 2, 1, 2, 3 }, Protocol.Read(b.GetStream()));

        // A second client from the same address takes that address over.
        TcpClient b2 = Connect("127.0.0.3", port);
        Protocol.Write(a.GetStream(), Frame("127.0.0.3", new byte[] { 4 }));
        Assert.Equal(new byte[] { 127, 0, 0, 2, 4 }, Protocol.Read(b2.GetStream()));
        // The earlier client's read gives an empty message, which means the relay closed its
        // connection.
        Assert.Empty(Protocol.Read(b.GetStream()));
    }

    [Fact]
    public void ProtocolCarriesLongMessages() {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        TcpClient sender = new TcpClient();
        sender.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        TcpClient receiver = listener.AcceptTcpClient();
        byte[] message = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();

        Protocol.Write(sender.GetStream(), message);

        Assert.Equal(message, Protocol.Read(receiver.GetStream()));

        // The length prefix split across two packets
        sender.NoDelay = true;
        // The four bytes of the length, as Protocol's prefix carries it.
        byte[] prefix = BitConverter.GetBytes((uint)message.Length);
        sender.GetStream().Write(prefix, 0, 1);
        // The reader has one prefix byte and must wait for the other three and the body, which
        // arrive after the delay.
        Task.Run(() => { Thread.Sleep(200); sender.GetStream().Write(prefix, 1, 3); sender.GetStream().Write(message, 0, message.Length); });
        Assert.Equal(message, Protocol.Read(receiver.GetStream()));

        // The stream ends partway through a message: no truncated message, the stream is closed
        sender.GetStream().Write(prefix, 0, 4);
        sender.GetStream().Write(message, 0, 100);
        sender.Close();
        Assert.Empty(Protocol.Read(receiver.GetStream()));
        listener.Stop();
    }

    [Fact]
    public void SenderStaysWhenItsTargetsConnectionFailed() {
        int port = StartRelay();
        TcpClient a = Connect("127.0.0.2", port);
        TcpClient b = Connect("127.0.0.3", port);
        TcpClient c = Connect("127.0.0.4", port);
        TcpClient d = Connect("127.0.0.5", port);

        // c reads nothing, so the relay is still writing b's big message to c when b leaves
        Task.Run(() => Protocol.Write(b.GetStream(), Frame("127.0.0.4", new byte[16 << 20])));
        while (c.Available == 0) Thread.Sleep(100);
        b.Close();
        for (int i = 0; i < 3; i++) {
            Thread.Sleep(200);
            // Writes to the address b left, so the relay hits b's failed connection while a is
            // still sending.
            Protocol.Write(a.GetStream(), Frame("127.0.0.3", new byte[] { 1 }));
        }
        Protocol.Write(a.GetStream(), Frame("127.0.0.5", new byte[] { 2 }));
        Assert.Equal(new byte[] { 127, 0, 0, 2, 2 }, Protocol.Read(d.GetStream()));
        // Keeps c referenced to the end, so its connection stays open while the relay still writes
        // to it.
        GC.KeepAlive(c);
    }
}
