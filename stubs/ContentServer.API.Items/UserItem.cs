// Stand-in for the maker's ContentServer.API.Items library (not served by any registry): the account
// record that the content server sends as JSON and the game's ContentServerHTTPClient reads back
// with Newtonsoft.Json (check_token, check_password). The game uses it as UserItem?, so a struct.
namespace ContentServer.API.Items {
    public struct UserItem {
        public string nickname;
        public string token;
    }
}
