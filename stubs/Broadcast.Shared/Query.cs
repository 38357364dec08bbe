// Stand-in for the maker's Broadcast.Shared library (the lobby directory's shared types; not served
// by any registry): the filters of a lobby list request. The directory lists the lobbies of `game`
// that pass every filter that is set.
namespace Broadcast.Shared {
    public class Query {
        public string game;
        public string gameVersion;
        /// <summary>Only lobbies published by official clients (see Broadcast.Client.Client).</summary>
        public bool officialOnly;
        public bool publicOnly;
        /// <summary>Only lobbies whose gameVersion equals the query's.</summary>
        public bool strictVersion;
        public bool freeSpotsOnly;
        /// <summary>When set, only lobbies whose title contains it (case ignored).</summary>
        public string title;

        public Query(string game) {
            this.game = game;
        }
    }
}
