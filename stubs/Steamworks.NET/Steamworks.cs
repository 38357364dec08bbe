// Stand-in for Steamworks.NET (the Steam client API; not served by any registry). A sign-in service
// stand-in: Steam isn't running here, so SteamManager.Initialized is false and the calls that need a
// signed-in Steam user throw SteamManager.NoSteamException.
namespace Steamworks {
    public struct CSteamID {
        public ulong m_SteamID;

        public CSteamID(ulong id) {
            m_SteamID = id;
        }

        public override string ToString() {
            return m_SteamID.ToString();
        }
    }

    public static class SteamUser {
        public static CSteamID GetSteamID() {
            throw new SteamManager.NoSteamException();
        }
    }

    public static class SteamFriends {
        public static string GetPersonaName() {
            throw new SteamManager.NoSteamException();
        }
    }

    // The answer to a request for the number of players in the game.
    public struct NumberOfCurrentPlayers_t {
        public byte m_bSuccess;
        public int m_cPlayers;
    }

    // Holds the callback of a pending Steam request; none is ever made here.
    public class CallResult<T> {
    }
}
