/*
 * Relays length-prefixed messages between TCP clients, identifying each client by its remote
 * address as a dotted string. The constructor reads settings, starts the listener and enters an
 * accept loop that never returns, so constructing a Server blocks the calling thread. Each
 * accepted client gets its own task running ReceiveDataFrom. That loop reads frames with
 * Protocol.Read, treats the first four bytes as the destination address, and writes the rest to
 * that destination's stream with the sender's address bytes prepended. The connectedAddresses map
 * is shared by all these tasks and is only touched under its own lock.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Linq;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Threading.Tasks;
using System.IO;

using DalnoVo.Logging;

namespace DalnoVo.Networking.TCP.Relay {
    public class Server {
        public readonly bool LOG_TO_DISK;
        public readonly ushort PORT               = 4102;
        public readonly ushort TIMEOUT            = 600;

        private Dictionary<string, TcpClient> connectedAddresses = new Dictionary<string, TcpClient>();
        private Logger logger;
        private TcpListener server;

        public Server(Logger logger = null, ushort? port = null, byte? timeout = null) {
            // An explicit argument wins over the environment variable, which wins over the
            // default; with nothing set, TIMEOUT is 15 seconds, and a RELAY_TIMEOUT above 255
            // makes byte.Parse throw.
            LOG_TO_DISK = bool.Parse(System.Environment.GetEnvironmentVariable("RELAY_LOG_TO_DISK") ?? "true");
            PORT        = port    ?? ushort.Parse(System.Environment.GetEnvironmentVariable("RELAY_PORT")    ?? "4102");
            TIMEOUT     = timeout ?? byte.Parse(  System.Environment.GetEnvironmentVariable("RELAY_TIMEOUT") ?? "15");

            if (logger == null) {
                this.logger = new Logger("RelayServer", LOG_TO_DISK, true);
            } else {
                this.logger = logger;
            }
            
            server = new TcpListener(IPAddress.Any, PORT);
            // Start runs the accept loop forever, so the constructor does not return normally.
            Start();
        }

        private void Start() {
            server.Start();
            logger.Info($"Relay Server ready! Port {PORT}");
            AcceptNewConnections();
        }

        private void AcceptNewConnections() {
            while (true) {
                TcpClient client = server.AcceptTcpClient();
                // Seconds to milliseconds, e.g. 15 becomes 15000; a read that waits longer ends up
                // in the timed-out IOException catch below, which keeps the client.
                client.ReceiveTimeout = TIMEOUT * 1000;
                AddClient(client);
                Task.Run(() => { ReceiveDataFrom(client); });
            }
        }

        private void ReceiveDataFrom(TcpClient client) {
            while (true) {
                try {
                    byte[] data = Protocol.Read(client.GetStream());
                    // Protocol.Read returns an empty array both when the peer closes the stream
                    // and for a zero-length frame, so either one ends this client's loop.
                    if (data.Length == 0) {
                        RemoveClient(client);
                        break;
                    } else if (data.Length < 4) {
                        continue; // denied!
                    }
                    // For example, a 10-byte frame gives a 6-byte payload after the 4 destination
                    // bytes.
                    byte[] payload = new byte[data.Length - 4];
                    string forwardAddress;
                    using (MemoryStream memStream = new MemoryStream(data)) {
                        using (BinaryReader breader = new BinaryReader(memStream)) {
                            forwardAddress = string.Join(".", breader.ReadBytes(4));
                            payload = breader.ReadBytes(payload.Length);
                        }
                    }
                    TcpClient forwardClient;
                    // The lock is held only for the lookup; the write below happens outside it.
                    lock (connectedAddresses) {
                        connectedAddresses.TryGetValue(forwardAddress, out forwardClient);
                    }
                    if (forwardClient != null) {
                        // The receiver gets the sender's address bytes followed by the payload, so
                        // a 6-byte payload becomes a 10-byte frame.
                        byte[] forwardData = AddIPHeader(payload, client);
                        logger.Trace(string.Format("Relaying {0} bytes from {1} to {2}", forwardData.Length, client.GetIPV4AddressString(), forwardAddress));
                        try {
                            Protocol.Write(forwardClient.GetStream(), forwardData);
                        } catch (Exception err) when (err is IOException || err is InvalidOperationException) {
                            // The target's own loop expels it, not the sender's
                            logger.Warn("Packet for " + forwardAddress + " not going anywhere because their connection failed\n" + err.ToString());
                        }
                    } else {
                        logger.Warn("Packet for " + forwardAddress + " not going anywhere because they're not connected currently");
                    }
                } catch (SocketException ex) {
                    logger.Warn("Client " + client.GetIPV4AddressString() + " triggered a socket exception, expelling them.\n" + ex.ToString());
                    RemoveClient(client);
                    break;
                } catch (InvalidOperationException err) {
                    logger.Warn("Client " + client.GetIPV4AddressString() + " triggered a socket exception, expelling them.\n" + err.ToString());
                    RemoveClient(client);
                    break;
                } catch (IOException err) when (err.InnerException is SocketException socketErr && (socketErr.SocketErrorCode == SocketError.TimedOut || socketErr.SocketErrorCode == SocketError.WouldBlock)) {
                    // A read that timed out: the client stays connected
                } catch (Exception err) {
                    logger.Warn("Client " + client.GetIPV4AddressString() + " triggered an UNKNOWN exception, expelling them.\n" + err.ToString());
                    RemoveClient(client);
                    break;
                }
            }
        }

        private void AddClient(TcpClient client) {
            string ipAddress = client.GetIPV4AddressString();
            lock (connectedAddresses) {
                // The older connection is removed and disposed first; RemoveClient locks the same
                // object again, which is allowed because the thread already holds it.
                if (connectedAddresses.ContainsKey(ipAddress)) RemoveClient(connectedAddresses[ipAddress]);
                logger.Debug("Accepted " + ipAddress + " in! <<");
                connectedAddresses[ipAddress] = client;
            }
        }

        private void RemoveClient(TcpClient client) {
            string ipAddress = client.GetIPV4AddressString();
            lock (connectedAddresses) {
                if (connectedAddresses.ContainsKey(ipAddress)) {
                    connectedAddresses.Remove(ipAddress);
                    logger.Debug("Let " + ipAddress + " out! >>");
                }
            }
            // The client is disposed even if it had no entry in the map.
            client.Dispose();
        }

        private byte[] AddIPHeader(byte[] data, TcpClient client) {
            return AddIPHeader(data, ((IPEndPoint)client.Client.RemoteEndPoint).Address.GetAddressBytes());
        }
        
        public static byte[] AddIPHeader(byte[] data, byte[] ipv4Bytes) {
            List<byte> output = new List<byte>();
            output.AddRange(ipv4Bytes); // 4 bytes for IP
            output.AddRange(data);
            return output.ToArray();
        }
    }
}
