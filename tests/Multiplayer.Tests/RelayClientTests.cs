using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using Xunit;

namespace Multiplayer.Tests
{
    /// <summary>
    /// The game's relay client against a listener standing in for the relay, in this process
    /// </summary>
    public class RelayClientTests
    {
        [Fact]
        public void DisposedRelayClientLeavesTheRelayAndDoesNotReconnect()
        {
            // Inactive, so that the network's Awake does not run; the relay is the default one (localhost:4102)
            var game = new GameObject("Game");
            game.SetActive(false);
            Game.network = game.AddComponent<MonoNetwork>();
            var relay = new TcpListener(IPAddress.Loopback, Game.network.RELAY_PORT);
            relay.Start();
            var client = new Networking.RelayClient(o => { });
            TcpClient connection = relay.AcceptTcpClient();
            connection.ReceiveTimeout = 2000;

            client.Dispose();

            Assert.Equal(0, connection.GetStream().Read(new byte[1], 0, 1));
            Thread.Sleep(2000);
            Assert.False(relay.Pending());
            relay.Stop();
        }
    }
}
