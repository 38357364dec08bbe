// Stand-in for the maker's Broadcast.Shared library (the lobby directory's shared types; not served
// by any registry): a lobby as a host publishes it and as the directory lists it, with the fields
// the game reads and writes.
namespace Broadcast.Shared {
    public class Lobby {
        /// <summary>Given by the directory when the lobby is created; 0 for none.</summary>
        public uint id;
        /// <summary>The host's IPv4 address; four zero bytes let the directory fill in the address it sees.</summary>
        public byte[] address = new byte[4];
        public ushort port;
        public string title;
        public uint players;
        public uint maxPlayers;
        public string map;
        public byte[] rawData = new byte[0];
        /// <summary>Null for a lobby without mods.</summary>
        public string[] mods;
        public bool isPrivate;
        public string gameVersion;
        public string game;
        public ETransportProtocol transportProtocol;
    }
}
