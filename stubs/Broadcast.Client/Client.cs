// Stand-in for the maker's Broadcast.Client library (the lobby directory's client; not served by any
// registry): publishes, updates and removes the host's lobbies, lists lobbies with a query's filters
// and arranges hole punching, over a TCP connection to the directory server (stubs/BroadcastServer)
// on port BROADCAST_PORT from the environment (default 4101). Requests wait for the directory's
// answer; a lost connection is opened again by the next request.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Broadcast.Shared;
using Broadcast.Shared.Networking;

namespace Broadcast.Client {
    public class Client {
        public const ushort DEFAULT_PORT = 4101;
        private const int REQUEST_TIMEOUT_MS = 5000;

        /// <summary>
        /// Raised (on the client's reading thread) when the directory asks this host to punch towards
        /// a player who wants to join one of its lobbies: that player's IPv4 address and UDP port.
        /// </summary>
        public event Action<(byte[] ip, ushort port)> onPunchRequest;

        public readonly string host;
        public readonly ushort port;
        public readonly string gameName;
        /// <summary>Lobbies of an official client pass a query's officialOnly filter.</summary>
        public readonly bool isOfficial;

        private readonly object connectionLock = new object();
        private readonly Dictionary<uint, TaskCompletionSource<Message>> pendingRequests = new Dictionary<uint, TaskCompletionSource<Message>>();
        private TcpClient connection;
        private NetworkStream stream;
        private uint lastRequestId;
        private IReadOnlyList<Lobby> lobbyList = new List<Lobby>().AsReadOnly();

        /// <summary>
        /// Connects to the directory at once; throws SocketException when it cannot be reached.
        /// </summary>
        public Client(string host, string gameName, bool isOfficial) {
            this.host       = host;
            this.gameName   = gameName;
            this.isOfficial = isOfficial;
            port = ushort.Parse(Environment.GetEnvironmentVariable("BROADCAST_PORT") ?? DEFAULT_PORT.ToString());
            lock (connectionLock) {
                Connect();
            }
        }

        /// <summary>
        /// Asks the directory for the lobbies that pass the query; GetLobbyList gives them once the
        /// answer is in (the list is empty meanwhile).
        /// </summary>
        public void UpdateLobbyList(Query query) {
            lobbyList = new List<Lobby>().AsReadOnly();
            Message reply = Request(new Message() { type = EMessageType.LIST_LOBBIES, query = query });
            lobbyList = (reply.lobbies ?? new List<Lobby>()).AsReadOnly();
        }

        public IReadOnlyList<Lobby> GetLobbyList() {
            return lobbyList;
        }

        /// <summary>
        /// Publishes a lobby hosted here and returns its id. It stays listed while UpdateLobby
        /// refreshes it, until it is destroyed or this client's connection closes.
        /// </summary>
        public uint CreateLobby(Lobby lobby) {
            return Request(new Message() { type = EMessageType.CREATE_LOBBY, lobby = CheckLobby(lobby) }).lobbyId;
        }

        public void UpdateLobby(Lobby lobby) {
            Request(new Message() { type = EMessageType.UPDATE_LOBBY, lobby = CheckLobby(lobby) });
        }

        /// <summary>
        /// Removes a lobby hosted here; an id that is no longer listed is ignored.
        /// </summary>
        public void DestroyLobby(uint id) {
            Request(new Message() { type = EMessageType.DESTROY_LOBBY, lobbyId = id });
        }

        /// <summary>
        /// Asks the directory to have the host of the lobby punch towards this client.
        /// </summary>
        public void PunchLobby(uint id) {
            Request(new Message() { type = EMessageType.PUNCH_LOBBY, lobbyId = id });
        }

        private static Lobby CheckLobby(Lobby lobby) {
            if (lobby == null) throw new MessageBuildingException("No lobby given");
            if (lobby.address != null && lobby.address.Length != 4) throw new MessageBuildingException($"A lobby address has 4 bytes, not {lobby.address.Length}");
            return lobby;
        }

        /// <summary>
        /// Sends a request and waits for its answer. Throws SocketException when the directory cannot
        /// be reached or does not answer in time, MessageBuildingException when it refuses the request.
        /// </summary>
        private Message Request(Message request) {
            var answer = new TaskCompletionSource<Message>();
            lock (connectionLock) {
                if (connection == null) Connect();
                request.requestId = ++lastRequestId;
                lock (pendingRequests) {
                    pendingRequests[request.requestId] = answer;
                }
                try {
                    Message.Write(stream, request);
                } catch (Exception e) when (e is System.IO.IOException || e is ObjectDisposedException) {
                    Disconnect(connection);
                    throw new SocketException((int)SocketError.ConnectionReset);
                }
            }

            if (!answer.Task.Wait(REQUEST_TIMEOUT_MS)) {
                lock (pendingRequests) {
                    pendingRequests.Remove(request.requestId);
                }
                throw new SocketException((int)SocketError.TimedOut);
            }

            Message reply = answer.Task.Result;
            if (reply == null) throw new SocketException((int)SocketError.ConnectionReset);
            if (reply.error != null) throw new MessageBuildingException(reply.error);
            return reply;
        }

        /// <summary>
        /// Opens the connection to the first reachable IPv4 address of the host and introduces this
        /// client. Called with connectionLock held.
        /// </summary>
        private void Connect() {
            IPAddress[] addresses = Dns.GetHostAddresses(host).Where(o => o.AddressFamily == AddressFamily.InterNetwork).ToArray();
            if (addresses.Length == 0) throw new SocketException((int)SocketError.HostNotFound);

            TcpClient tcpClient = new TcpClient(AddressFamily.InterNetwork);
            try {
                if (!tcpClient.ConnectAsync(addresses, port).Wait(REQUEST_TIMEOUT_MS)) throw new SocketException((int)SocketError.TimedOut);
            } catch (AggregateException e) when (e.InnerException is SocketException) {
                tcpClient.Close();
                throw e.InnerException;
            } catch {
                tcpClient.Close();
                throw;
            }

            connection = tcpClient;
            stream     = tcpClient.GetStream();
            new Thread(() => ReadMessages(tcpClient)) { IsBackground = true, Name = "Broadcast client" }.Start();
            try {
                Message.Write(stream, new Message() { type = EMessageType.HELLO, game = gameName, isOfficial = isOfficial });
            } catch (System.IO.IOException) {
                Disconnect(tcpClient);
                throw new SocketException((int)SocketError.ConnectionReset);
            }
        }

        private void ReadMessages(TcpClient tcpClient) {
            NetworkStream tcpStream = tcpClient.GetStream();
            while (true) {
                Message message;
                try {
                    message = Message.Read(tcpStream);
                } catch (Exception) {
                    message = null;
                }

                if (message == null) {
                    Disconnect(tcpClient);
                    return;
                }

                if (message.type == EMessageType.PUNCH_REQUEST) {
                    try {
                        onPunchRequest?.Invoke((message.address, message.port));
                    } catch (Exception e) {
                        Console.Error.WriteLine("Broadcast client: the punch request handler failed: " + e);
                    }
                } else if (message.type == EMessageType.REPLY) {
                    TaskCompletionSource<Message> answer;
                    lock (pendingRequests) {
                        if (pendingRequests.TryGetValue(message.requestId, out answer)) pendingRequests.Remove(message.requestId);
                    }
                    answer?.TrySetResult(message);
                }
            }
        }

        /// <summary>
        /// Forgets the current connection once it is closed and ends the requests still waiting on it.
        /// </summary>
        private void Disconnect(TcpClient tcpClient) {
            lock (connectionLock) {
                if (connection != tcpClient) return;
                connection = null;
                stream     = null;
            }
            tcpClient.Close();

            List<TaskCompletionSource<Message>> waiting;
            lock (pendingRequests) {
                waiting = pendingRequests.Values.ToList();
                pendingRequests.Clear();
            }
            waiting.ForEach(o => o.TrySetResult(null));
        }
    }
}
