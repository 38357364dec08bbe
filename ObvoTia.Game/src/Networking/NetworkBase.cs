using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

using Networking;
using Networking.Controllers;

namespace Networking
{
    // This is the base of all network clients
    abstract class NetworkBase
    {
        const byte HOLES_COUNT = 30; // make that many holes in the punch
        const ushort RECEIVE_TIMEOUT = 1000; // in ms
        const ushort PUNCH_RECEIVE_TIMEOUT = 200; // in ms
        const byte PUNCH_ATTEMPTS = 4; // will do X punches, then give up until next punch opportunity

        protected Action<NetworkMessage> onReceiveData;
        protected UdpClient client;
        bool stopListening;
        bool isPunching = false;

        protected NetworkBase() { }

        // Start listening for messages
        public void Listen()
        {
            Task t = new Task(async () =>
            {
                try
                {
                    // Continue while the server does not ask us to stop listening
                    while (!stopListening)
                    {

                        // While punching, Punch reads from the same socket, so this loop stays out
                        // of its way and checks back every 300 ms.
                        if (isPunching)
                        {
                            await Task.Delay(300);
                        }
                        else
                        {
                            try
                            {
                                var result = await Receive();

                                // Empty datagrams come back as null and are skipped.
                                if (!result.HasValue) continue;

                                if (onReceiveData != null) onReceiveData(result.Value);
                            }
                            catch (SocketException)
                            {
                                if (Game.network.IsMaster)
                                {
                                    //do nothing, this error is raised when we keep
                                    //the exclusivity of the master's socket,
                                    //clients can still use the socket for connection
                                }
                                else
                                {
                                    LowDebug.LogWarning("Remote killed connection");
                                    break;
                                }
                            }
                        }
                    }

                    Destroy();
                }
                catch (ObjectDisposedException)
                {
                    Destroy();
                    LowDebug.LogWarning("Client killed brutally");
                }
                catch (Exception e)
                {
                    LowDebug.LogError("Error while trying to listen:\n" + e);
                }
            });

            t.Start();
        }

        // Read raw bytes from network and turn them into a network message
        public async Task<NetworkMessage?> Receive()
        {
            // The first byte of each datagram is the controller id and the rest is its data. A
            // one-byte datagram yields empty data.
            UdpReceiveResult result = await client.ReceiveAsync();

            if (result.Buffer.Length == 0)
                return null;

            Queue<byte> receivedMessage = new Queue<byte>(result.Buffer);

            if (Game.network.traceNetworkCommunication)
                LowDebug.Log("[network =>>> Received " + receivedMessage.ToArray().Length + " bytes from " + result.RemoteEndPoint.Address + "] <<<=");

            NetworkMessage message = new NetworkMessage
            {
                dequeued = receivedMessage.Dequeue(),
                data = receivedMessage.ToArray(),
                sender = result.RemoteEndPoint.Address
            };

            return message;
        }

        // Ask nicely for this client to gracefully stop listening
        public void CloseGracefully()
        {
            // Takes effect only when the listen loop next checks the flag, after its current
            // receive has returned.
            stopListening = true;
        }

        // Completely kill this client
        public void Destroy()
        {
            try
            {
                if (client != null)
                {
                    if (client.Client != null)
                    {
                        if (client.Client.Connected)
                        {
                            // Disconnect errors are ignored so the socket is still disposed.
                            try { client.Client.Disconnect(false); }
                            catch (SocketException) { }
                        }
                        client.Client.Dispose();
                    }
                    // The listening task may have destroyed it meanwhile, as the socket's disposal ends its receive
                    client?.Dispose();
                    client = null;
                }
            }
            catch (SocketException e)
            {
                LowDebug.LogWarning("Error while destroying network base: ");
                LowDebug.LogWarning(e);
            }
        }

        // Return whether this client is active or not
        public bool IsActive()
        {
            return client != null;
        }

        // Stop punching
        public void InterruptPunching()
        {
            isPunching = false;
        }

        /// <summary>
        /// Only one punch runs at a time; a call made while punching returns at once. With no end
        /// point, the socket's connected remote is punched.
        /// </summary>
        public void Punch(IPEndPoint endPoint = null)
        {
            if (isPunching)
            {
                return;
            }

            Task.Run(() =>
            {
                isPunching = true;
                // Each hole waits at most this long for an answer before the next one is sent.
                client.Client.ReceiveTimeout = PUNCH_RECEIVE_TIMEOUT;
                bool punchingConnectedClient = false;
                // A connected UdpClient rejects a Send that names an end point, so this flag picks
                // the overload below.
                if (endPoint == null)
                {
                    endPoint = (IPEndPoint)client.Client.RemoteEndPoint;
                    punchingConnectedClient = true;
                }

                byte punchFailCounter = 0;
                while (isPunching)
                {
                    try
                    {
                        for (int i = 0; i < HOLES_COUNT; i++)
                        {
                            if (!isPunching)
                            {
                                LowDebug.Log("Interrupting punch loop because we're no longer punching");
                                break;
                            }

                            LowDebug.Log($"Punching {endPoint.Address}:{endPoint.Port} ({i}/{HOLES_COUNT})");
                            byte[] message = { 255, 0, 0, 0, 0 };

                            // The datagram is 255 followed by the message, so its first byte is
                            // 255, which the receiving side here treats as the punch header.
                            byte[] data = new List<byte> { 255 }.Concat(message).ToArray();

                            if (punchingConnectedClient) client.Send(data, data.Length);
                            else client.Send(data, data.Length, endPoint);

                            // A whole datagram, from whichever peer sent it (a master's socket has no remote end point)
                            byte[] receiveBuffer = new byte[ushort.MaxValue];
                            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                            int receivedBytes;
                            try
                            {
                                receivedBytes = client.Client.ReceiveFrom(receiveBuffer, ref from);
                            }
                            catch (SocketException)
                            {
                                //Here we expect that the locally referenced client and the remote client both send packets
                                //at the same time. Failing to receive bytes fast enough will raise a Socket exception
                                //which we eat until we do receive packets.
                                continue;
                            }
                            // Any datagram ends the punch, because a reply shows the hole is open.
                            // Only its first byte decides whether it is handed on.
                            if (receivedBytes > 0)
                            {
                                LowDebug.Log("Successful punching!");
                                isPunching = false;
                                // Restored before handing data on, so the listen loop resumes with
                                // the normal timeout.
                                client.Client.ReceiveTimeout = RECEIVE_TIMEOUT;

                                if (receiveBuffer[0] == 255)
                                {
                                    LowDebug.Log("Ignoring " + receivedBytes + " bytes because it has a PUNCH header");
                                }
                                else
                                {
                                    LowDebug.Log("Received " + receivedBytes + " useful bytes while punching, decoding into a network message!");
                                    // Same layout as Receive: the first byte is the controller,
                                    // the rest is the data.
                                    Queue<byte> receivedMessage = new Queue<byte>(receiveBuffer.Take(receivedBytes));

                                    NetworkMessage networkMessage = new NetworkMessage
                                    {
                                        dequeued = receivedMessage.Dequeue(),
                                        data = receivedMessage.ToArray(),
                                        sender = ((IPEndPoint)from).Address
                                    };

                                    onReceiveData(networkMessage);
                                }

                                return;
                            }

                            // Reached only for a zero-length datagram; the next hole is then sent.
                            LowDebug.LogWarning($"Received {receivedBytes} bytes that are NOT a punch packets, ignoring {receivedBytes} bytes");
                        }

                        //punch exceeded max number if number of attempts, stop punching.
                        if (isPunching)
                        {
                            punchFailCounter++;
                            // The check comes after the increment, so five silent rounds are made
                            // before giving up: about 5 × 30 × 200 ms = 30 s of receive timeouts.
                            if (punchFailCounter > PUNCH_ATTEMPTS)
                            {
                                LowDebug.Log($"No more punching on {endPoint.Address}:{endPoint.Port} for now, exceeded the max number of attempts and did not receive answers.");
                                break;
                            }

                            LowDebug.Log($"Unsuccessful punching {endPoint.Address}:{endPoint.Port} (did not receive any answer). Retrying {punchFailCounter}/{PUNCH_ATTEMPTS}");
                        }
                    }
                    catch (SocketException e)
                    {
                        // A failed send restarts the round without counting toward PUNCH_ATTEMPTS.
                        LowDebug.LogWarning($"Could not punch {endPoint.Address}:{endPoint.Port}, waiting for next opportunity ({e.ToString()})");
                    }
                }
                // Given up: listening goes on
                isPunching = false;
                client.Client.ReceiveTimeout = RECEIVE_TIMEOUT;
            });
        }
    }
}
