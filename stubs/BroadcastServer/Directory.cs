// Stand-in for the maker's lobby directory server ("Broadcast"; not part of this repository). It
// keeps the lobbies that hosts publish in memory, answers the clients' list queries with the
// lobbies that pass their filters, and passes a player's punch request to the lobby's host. A
// host's lobbies leave the list when its connection closes; a lobby that its host has not refreshed
// for STALE_SECONDS is left out of the lists until the next refresh.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Broadcast.Shared;
using Broadcast.Shared.Networking;

namespace BroadcastServer {
    public class Directory {
        private class Connection {
            public TcpClient tcpClient;
            public NetworkStream stream;
            public IPAddress address;
            public string game;
            public bool isOfficial;
        }

        private class Entry {
            public Lobby lobby;
            public Connection host;
            public DateTime refreshed = DateTime.UtcNow;
        }

        private const double STALE_SECONDS = 3;

        private readonly TcpListener listener;
        private readonly object stateLock = new object();
        private readonly Dictionary<uint, Entry> lobbies = new Dictionary<uint, Entry>();
        private uint lastLobbyId;

        public Directory(IPAddress address, ushort port) {
            listener = new TcpListener(address, port);
        }

        public void Run() {
            listener.Start();
            Console.WriteLine($"Lobby directory ready on {listener.LocalEndpoint}");
            while (true) {
                TcpClient tcpClient = listener.AcceptTcpClient();
                IPAddress address   = ((IPEndPoint)tcpClient.Client.RemoteEndPoint).Address;
                Connection connection = new Connection() {
                    tcpClient = tcpClient,
                    stream    = tcpClient.GetStream(),
                    address   = address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address
                };
                new Thread(() => Serve(connection)) { IsBackground = true }.Start();
            }
        }

        private void Serve(Connection connection) {
            Console.WriteLine($"{connection.address} connected");
            try {
                while (true) {
                    Message message = Message.Read(connection.stream);
                    if (message == null) break;
                    if (message.type == EMessageType.HELLO) {
                        connection.game       = message.game;
                        connection.isOfficial = message.isOfficial;
                        continue;
                    }

                    Message reply = Answer(connection, message);
                    reply.type      = EMessageType.REPLY;
                    reply.requestId = message.requestId;
                    Message.Write(connection.stream, reply);
                }
            } catch (Exception e) {
                Console.WriteLine($"{connection.address}: {e.Message}");
            }

            lock (stateLock) {
                foreach (uint id in lobbies.Where(o => o.Value.host == connection).Select(o => o.Key).ToList()) {
                    lobbies.Remove(id);
                    Console.WriteLine($"Lobby {id} removed with its host's connection");
                }
            }
            connection.tcpClient.Close();
            Console.WriteLine($"{connection.address} disconnected");
        }

        private Message Answer(Connection connection, Message message) {
            lock (stateLock) {
                Entry entry;
                switch (message.type) {
                    case EMessageType.CREATE_LOBBY: {
                        if (message.lobby == null) return Refuse("NO_LOBBY");
                        Lobby lobby = message.lobby;
                        lobby.id = ++lastLobbyId;
                        lobby.address = AddressOf(connection, lobby.address);
                        if (lobby.game == null) lobby.game = connection.game;
                        lobbies[lobby.id] = new Entry() { lobby = lobby, host = connection };
                        Console.WriteLine($"Lobby {lobby.id} created by {connection.address}: {lobby.title}");
                        return new Message() { lobbyId = lobby.id };
                    }

                    case EMessageType.UPDATE_LOBBY:
                        if (message.lobby == null) return Refuse("NO_LOBBY");
                        if (!lobbies.TryGetValue(message.lobby.id, out entry) || entry.host != connection) return Refuse("UNKNOWN_LOBBY");
                        message.lobby.address = AddressOf(connection, message.lobby.address);
                        if (message.lobby.game == null) message.lobby.game = entry.lobby.game;
                        entry.lobby = message.lobby;
                        entry.refreshed = DateTime.UtcNow;
                        return new Message();

                    case EMessageType.DESTROY_LOBBY:
                        if (lobbies.TryGetValue(message.lobbyId, out entry)) {
                            if (entry.host != connection) return Refuse("NOT_YOUR_LOBBY");
                            lobbies.Remove(message.lobbyId);
                            Console.WriteLine($"Lobby {message.lobbyId} destroyed");
                        }
                        return new Message();

                    case EMessageType.LIST_LOBBIES:
                        return new Message() { lobbies = lobbies.Values.Where(o => (DateTime.UtcNow - o.refreshed).TotalSeconds < STALE_SECONDS && Matches(message.query, o)).Select(o => o.lobby).ToList() };

                    case EMessageType.PUNCH_LOBBY:
                        if (!lobbies.TryGetValue(message.lobbyId, out entry)) return Refuse("UNKNOWN_LOBBY");
                        // The player's UDP port is not known here: the game plays on one fixed port,
                        // the one its host published.
                        try {
                            Message.Write(entry.host.stream, new Message() {
                                type    = EMessageType.PUNCH_REQUEST,
                                address = connection.address.GetAddressBytes(),
                                port    = entry.lobby.port
                            });
                        } catch (Exception e) when (e is System.IO.IOException || e is ObjectDisposedException) {
                            return Refuse("HOST_UNREACHABLE");
                        }
                        Console.WriteLine($"{connection.address} asked the host of lobby {message.lobbyId} to punch");
                        return new Message();

                    default:
                        return Refuse("UNKNOWN_REQUEST");
                }
            }
        }

        private static bool Matches(Query query, Entry entry) {
            Lobby lobby = entry.lobby;
            if (query == null) return true;
            if (query.game != null && query.game != lobby.game) return false;
            if (query.strictVersion && query.gameVersion != lobby.gameVersion) return false;
            if (query.officialOnly && !entry.host.isOfficial) return false;
            if (query.publicOnly && lobby.isPrivate) return false;
            if (query.freeSpotsOnly && lobby.players >= lobby.maxPlayers) return false;
            if (!string.IsNullOrEmpty(query.title) && (lobby.title ?? "").IndexOf(query.title, StringComparison.OrdinalIgnoreCase) < 0) return false;
            return true;
        }

        /// <summary>
        /// A lobby published without an address (null or four zero bytes) gets the address its host
        /// connects from.
        /// </summary>
        private static byte[] AddressOf(Connection connection, byte[] address) {
            if (address == null || address.All(o => o == 0)) return connection.address.GetAddressBytes();
            return address;
        }

        private static Message Refuse(string reason) {
            return new Message() { error = reason };
        }
    }
}
