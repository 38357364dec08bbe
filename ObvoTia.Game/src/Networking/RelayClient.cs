/*
 * TCP link to a relay server through which messages to and from peers pass, each tagged with a
 * peer's address. The constructor resolves the configured relay host, connects, and starts Listen
 * on a background task; Listen splits each received frame into a four-byte sender address, a
 * controller byte and data, and hands a NetworkMessage to the callback. On connection failures
 * Listen swaps in a TcpClient from Reconnect, which retries until Dispose sets isDisposed, and
 * SendTo writes on whichever client is current.
 */
using DalnoVo.Logging;
using DalnoVo.Networking.TCP;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Networking
{
    public class RelayClient : IDisposable
    {
        public class RelayNotFoundException : Exception
        {
            public RelayNotFoundException(string str) : base(str)
            {
            }
        }

        /// <summary>
        /// The constructor replaces this with the configured relay port.
        /// </summary>
        readonly ushort port = 4102;
        readonly string givenAddress;
        readonly string resolvedAddress;

        Logger logger;

        public bool isDisposed { get; private set; }

        TcpClient client;
        Action<NetworkMessage> onMessageReceived;
        /// <summary>
        /// Each read builds a new delegate forwarding to the relay logger's Info level.
        /// </summary>
        public Action<string> Log
        {
            get
            {
                return (str) => logger.Info(str);
            }
        }

        public RelayClient(Action<NetworkMessage> onMessageReceived)
        {
            port = (ushort)Game.network.RELAY_PORT;
            givenAddress = Game.network.RELAY_ADDR;

            // No resolved address throws ProtocolViolationException before any logger or socket
            // exists.
            IPAddress[] resolved = Dns.GetHostAddresses(givenAddress);

            if (resolved.Length < 1)
                throw new ProtocolViolationException("Could not resolve the host address " + givenAddress + ", giving up on relay server connection");

            logger = new Logger("Relay", true, true);

            resolvedAddress = string.Join(".", resolved.Where(o => o.AddressFamily == AddressFamily.InterNetwork).First().GetAddressBytes());

            logger.Info("Relay client connecting to "+resolvedAddress+" at port "+port);

            //by the time we enter here, the ask/connection threads have already performed
            //dns resolution, if it fails no client will be created
            try
            {
                // A failed connect becomes RelayNotFoundException, the same type thrown for an
                // unconnected client below.
                client = new TcpClient(resolvedAddress, port);
            }
            catch (SocketException)
            {
                throw new RelayNotFoundException("Could not established connection to the relay server, there will be no relaying for this time.");
            }

            if (client.Connected)
                logger.Info("Relay connected!");
            else
                throw new RelayNotFoundException("Could not established connection to the relay server, there will be no relaying for this time.");

            // Set before the listening task starts, so Listen never calls a null callback.
            this.onMessageReceived = onMessageReceived;


            Task.Run(Listen);
        }

        void Listen()
        {
            while (!isDisposed)
            {
                byte[] result;
                // IO, socket and invalid-operation failures dispose the connection and wait in
                // Reconnect for a new one; any other exception ends the loop and disposes this
                // client.
                try
                {
                    result = Protocol.Read(client.GetStream());
                }
                catch (System.IO.IOException e)
                {
                    client.Dispose();

                    client = Reconnect();
                    //by the time we enter here, the ask/connection threads have already performed
                    //dns resolution, if it fails no client will be created

                    continue;
                }
                catch (System.Net.Sockets.SocketException e)
                {
                    logger.Warn("Connection closed by remote relay (" + e.Message + "), trying again.\n" + e.ToString());

                    client.Dispose();

                    client = Reconnect();
                    //by the time we enter here, the ask/connection threads have already performed
                    //dns resolution, if it fails no client will be created

                    continue;
                }
                catch (System.InvalidOperationException e)
                {
                    logger.Warn("Connection killed by remote relay (" + e.Message + "), trying again.\n" + e.ToString());

                    client.Dispose();

                    client = Reconnect();
                    //by the time we enter here, the ask/connection threads have already performed
                    //dns resolution, if it fails no client will be created

                    continue;
                }
                catch (Exception e)
                {
                    logger.Error("Unexpected error while relaying (" + e.Message + "), will stop listening.\n" + e.ToString());
                    break;
                }

                // An empty frame counts as the relay closing the connection, so it reconnects
                // instead of decoding.
                if (result.Length == 0)
                {
                    logger.Warn("Connection closed by remote relay (sent 0 bytes), trying again");

                    client.Dispose();

                    client = Reconnect();
                    //by the time we enter here, the ask/connection threads have already performed
                    //dns resolution, if it fails no client will be created
                }
                else
                {
                    var ms = new System.IO.MemoryStream(result);
                    var reader = new System.IO.BinaryReader(ms);

                    byte[] header = reader.ReadBytes(4);
                    byte[] message = reader.ReadBytes(result.Length - 4);

                    string address = string.Join(".", header);

                    logger.Trace($"Read {message.Length} data bytes from {address}, from relay, sending message upwards");

                    Queue<byte> data = new Queue<byte>(message);

                    NetworkMessage nm = new NetworkMessage
                    {
                        dequeued = data.Dequeue(),
                        data = data.ToArray(),
                        sender = new IPAddress(header)
                    };

                    // Dumps the whole frame as ASCII and hex when the extra relay logging switch
                    // is on.
                    if (Game.network.ludicrousRelayLogging)
                        logger.Trace("Received from " + address + " :\n" + System.Text.Encoding.ASCII.GetString(result) + "\n================\n" + string.Join(" ", result.Select(o => o.ToString("X2"))));

                    // A failing callback is logged with its controller and the loop keeps reading.
                    try
                    {
                        onMessageReceived(nm);
                    }
                    catch (Exception e)
                    {
                        logger.Error($"There was an issue receiving a relayed message! ({(EController)nm.dequeued})\n{e.ToString()}");
                        continue;
                    }
                }
            }
            // Reached after an unexpected exception or once isDisposed ends the loop.
            Dispose();
        }

        // A relay that is not back yet is tried again every second, until this client is disposed
        TcpClient Reconnect()
        {
            // Once disposed, the loop is skipped and the old, disposed client is returned, so
            // Listen then stops on its isDisposed check.
            while (!isDisposed)
            {
                try { return new TcpClient(resolvedAddress, port); }
                catch (SocketException) { System.Threading.Thread.Sleep(1000); }
            }
            return client;
        }

        /// <summary>
        /// Builds what Listen decodes on the other side: one controller byte, then the data unless
        /// it is null or empty.
        /// </summary>
        public void SendTo(NetworkMessage message, IPAddress target)
        {
            var l = new List<byte>();
            l.Add(Convert.ToByte(message.controller));
            if (message.data != null && (message.data.Length > 0))
            {
                l.AddRange(message.data);
            }

            if (Game.network.traceNetworkCommunication)
                logger.Trace($"Sending {l.Count} data bytes to {target}, via relay.");

            // The relay server's helper combines the payload with the target's address bytes.
            byte[] all = DalnoVo.Networking.TCP.Relay.Server.AddIPHeader(l.ToArray(), target.GetAddressBytes());

            if (Game.network.traceNetworkCommunication)
                logger.Trace("Sent to " + target + ":\n" + System.Text.Encoding.ASCII.GetString(all) + "\n================\n" + string.Join(" ", all.Select(o => o.ToString("X2"))));

            // Write failures are logged and the message is dropped; reconnecting is left to
            // Listen.
            try
            {
                Protocol.Write(client.GetStream(), all);
            }
            catch (Exception e) when (e is System.IO.IOException || e is InvalidOperationException)
            {
                logger.Error($"An exception occured while sending data to the relay server:\n{e}");
            }
        }

        /// <summary>
        /// Setting isDisposed before disposing the socket lets Listen stop, and Reconnect return at
        /// once, when the disposed socket makes the pending read fail.
        /// </summary>
        public void Dispose()
        {
            logger.Info("Disposing/Killing relay client");
            isDisposed = true;
            client.Dispose();
        }
    }
}
