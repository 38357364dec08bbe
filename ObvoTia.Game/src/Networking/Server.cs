using System;
using System.Net;
using System.Net.Sockets;

using Networking;
using System.Collections.Generic;

namespace Networking
{
    // A server that listen on local network
    // and can respond to a specific port
    class Server : NetworkBase
    {
        IPEndPoint _listenOn;

        /// <summary>
        /// Binds the given port on every local interface.
        /// </summary>
        public Server(int port, Action<NetworkMessage> onReceive)
            : this(new IPEndPoint(IPAddress.Any, port), onReceive) { }

        // Aquire control on and interface and listen for new client
        public Server(IPEndPoint endpoint, Action<NetworkMessage> onReceive)
        {
            _listenOn = endpoint;
            client = new UdpClient(_listenOn);
            // Must be set before Listen, which can deliver messages as soon as it starts.
            this.onReceiveData = onReceive;
            Listen();
        }

        // Send a message to a specific remote
        public void Reply(NetworkMessage message, IPEndPoint endPoint)
        {
            var l = new List<byte>();
            // Same layout that Receive expects: the controller byte first, then the data.
            // Convert.ToByte throws if the value does not fit in a byte. Null or empty data sends
            // the id alone.
            l.Add(Convert.ToByte(message.controller));
            if (message.data != null && (message.data.Length > 0))
            {
                l.AddRange(message.data);
            }
            client.Send(l.ToArray(), l.Count, endPoint);
        }
    }
}
