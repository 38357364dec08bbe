using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;

using Networking;

namespace Networking
{
    // A client that connects to hostname:port when instanciated
    // and automatically establish a p2p connection
    class Client : NetworkBase
    {
        /// <summary>
        /// Create a new client and specify the hostname and port it should connect to
        /// onReceive is a callback fired when a datagram is received
        /// </summary>
        /// <param name="hostname"></param>
        /// <param name="port"></param>
        /// <param name="onReceive">When receiving a message</param>
        /// <returns></returns>
        public static Client ConnectTo(string hostname, int port, Action<NetworkMessage> onReceive)
        {
            LowDebug.Log("Initiating CLIENT connection to " + hostname + ":" + port);

            var client = new Client();

            // The following line will make network calls acceptable only from hostname
            try
            {
                client.client.Connect(hostname, port);
            }
            catch (SocketException)
            {
                client.Destroy();
                throw;
            }

            client.onReceiveData = onReceive;
            client.Listen();

            return client;
        }

        // Constructor, keep private, always need a remote to connect to
        private Client()
        {
            try
            {
                client = new UdpClient(Game.network.port);
            }
            catch (SocketException)
            {
                LowDebug.LogWarning($"Can't create client for port {Game.network.port} because the port is already taken on this machine! Creating client on another port instead...");
                client = new UdpClient();
                LowDebug.LogWarning("Created client on a random port instead ¯\\_(ツ)_/¯ Now we pray.");
            }
        }

        // Send a message to the remote we're connected to
        public void Send(NetworkMessage message)
        {
            var l = new List<byte>();
            l.Add(Convert.ToByte(message.controller));

            if (message.data != null && (message.data.Length > 0))
            {
                l.AddRange(message.data);
            }

            client.Send(l.ToArray(), l.Count);
        }
    }
}
