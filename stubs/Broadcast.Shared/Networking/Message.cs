// Stand-in for the maker's Broadcast.Shared library (not served by any registry): the messages
// between the directory client and the directory server. Each message is JSON (UTF-8) in one
// length-prefixed frame of DalnoVo.Networking.TCP.Protocol.
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using DalnoVo.Networking.TCP;
using Newtonsoft.Json;

namespace Broadcast.Shared.Networking {
    public enum EMessageType {
        /// <summary>Client to server, first message: the game name and whether the client is official.</summary>
        HELLO,
        CREATE_LOBBY,
        UPDATE_LOBBY,
        DESTROY_LOBBY,
        LIST_LOBBIES,
        /// <summary>Client to server: ask the host of lobbyId to punch towards this client.</summary>
        PUNCH_LOBBY,
        /// <summary>Server to a host: punch towards address:port.</summary>
        PUNCH_REQUEST,
        /// <summary>Server to client: the answer to the request with the same requestId.</summary>
        REPLY
    }

    public class Message {
        public EMessageType type;
        public uint requestId;
        /// <summary>In a REPLY: null when the request succeeded, else the reason it was refused.</summary>
        public string error;

        public string game;
        public bool isOfficial;
        public Lobby lobby;
        public uint lobbyId;
        public Query query;
        public List<Lobby> lobbies;
        public byte[] address;
        public ushort port;

        public static void Write(NetworkStream stream, Message message) {
            Protocol.Write(stream, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message)));
        }

        /// <summary>
        /// Null when the connection is closed (Protocol.Read gives an empty frame).
        /// </summary>
        public static Message Read(NetworkStream stream) {
            byte[] data = Protocol.Read(stream);
            if (data.Length == 0) return null;
            return JsonConvert.DeserializeObject<Message>(Encoding.UTF8.GetString(data));
        }
    }
}
