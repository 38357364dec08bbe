// Stand-in for the game's content server (the maker's HTTP API that ContentServerHTTPClient calls;
// it is not part of this repository). It keeps accounts, tokens, tracks, statistics and badges in
// memory and answers each route the game's client calls, with the status codes that client handles.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ContentServer.API.Items;
using Newtonsoft.Json;
using ObvoTia.Shared;

namespace ContentServer {
    public class Server {
        /// <summary>Uploads past this size are refused with 413.</summary>
        public const int MAX_TRACK_SIZE = 8 * 1024 * 1024;
        private const string CODE_LETTERS = "ABCDEFGHI";

        private class Account {
            public string login;
            public byte[] passwordSalt;
            public byte[] passwordHash;
            public string nickname;
            public string token;
            public Dictionary<string, int> statistics = new Dictionary<string, int>();
            public HashSet<string> badges = new HashSet<string>();
        }

        private class Reply {
            public HttpStatusCode status;
            public string body;
            public string contentType = "text/plain; charset=utf-8";

            public Reply(HttpStatusCode status, string body = null) {
                this.status = status;
                this.body   = body;
            }
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
        private readonly string publicKey;
        private readonly object stateLock = new object();
        private readonly Dictionary<string, Account> accountsByLogin = new Dictionary<string, Account>();
        private readonly Dictionary<string, Account> accountsByToken = new Dictionary<string, Account>();
        private readonly Dictionary<string, TrackItem> tracksByCode = new Dictionary<string, TrackItem>();
        private readonly Dictionary<Guid, TrackItem> tracksByGuid = new Dictionary<Guid, TrackItem>();
        private readonly Random random = new Random();

        public Server(string host, ushort port, string privateKeyXml) {
            rsa.FromXmlString(privateKeyXml);
            publicKey = rsa.ToXmlString(false);
            listener.Prefixes.Add($"http://{host}:{port}/");
        }

        public void Run() {
            listener.Start();
            Console.WriteLine($"Content server ready on {string.Join(", ", listener.Prefixes)}");
            while (true) {
                HttpListenerContext context = listener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context) {
            HttpListenerRequest request = context.Request;
            Reply reply;
            try {
                reply = Route(request);
            } catch (Exception e) {
                Console.WriteLine(e);
                reply = new Reply(HttpStatusCode.InternalServerError, "SERVER_ERROR");
            }

            // Only the route: tokens and logins travel in the rest of the path.
            Console.WriteLine($"{request.HttpMethod} /{request.RawUrl.Split('?')[0].Trim('/').Split('/')[0]} -> {(int)reply.status}");
            try {
                HttpListenerResponse response = context.Response;
                response.StatusCode = (int)reply.status;
                byte[] body = reply.body == null ? new byte[0] : Encoding.UTF8.GetBytes(reply.body);
                if (body.Length > 0) response.ContentType = reply.contentType;
                response.ContentLength64 = body.Length;
                response.OutputStream.Write(body, 0, body.Length);
                response.Close();
            } catch (Exception e) {
                Console.WriteLine("Could not answer: " + e.Message);
            }
        }

        private Reply Route(HttpListenerRequest request) {
            string[] pathAndQuery = request.RawUrl.Split(new[] { '?' }, 2);
            string[] segments     = pathAndQuery[0].Trim('/').Split(new[] { '/' }, 2);
            string route          = segments[0];
            string argument       = segments.Length > 1 ? Uri.UnescapeDataString(segments[1]) : "";
            Dictionary<string, string> query = ParseQuery(pathAndQuery.Length > 1 ? pathAndQuery[1] : "");
            bool isPost = request.HttpMethod == "POST";

            switch (route) {
                case "hello" when !isPost:               return new Reply(HttpStatusCode.OK, "hello");
                case "get_pubkey" when !isPost:          return new Reply(HttpStatusCode.OK, publicKey);
                case "register_account" when isPost:     return RegisterAccount(ParseForm(request));
                case "check_password" when !isPost:      return CheckPassword(argument, query.TryGetValue("password", out string password) ? password : "");
                case "check_token" when !isPost:         return CheckToken(argument);
                case "get_tracks" when !isPost:          return GetTracks();
                case "get_track_by_id" when !isPost:     return GetTrackByID(argument);
                case "add_track" when isPost:            return AddTrack(argument, ReadBody(request));
                case "new_record" when isPost:           return NewRecord(argument, ReadBody(request));
                case "increment_statistic" when isPost:  return IncrementStatistic(ParseForm(request));
                case "unlock_badge" when isPost:         return UnlockBadge(ParseForm(request));
                default:                                 return new Reply(HttpStatusCode.NotFound, "UNKNOWN_ROUTE");
            }
        }

        #region Accounts
        private Reply RegisterAccount(Dictionary<string, string> form) {
            form.TryGetValue("login", out string login);
            form.TryGetValue("password", out string encryptedPassword);
            form.TryGetValue("nickName", out string nickname);
            login = (login ?? "").Trim().ToLower();

            if (login.Length < 4 || login.Length > 64) return new Reply(HttpStatusCode.BadRequest, "WRONG_LOGIN_LENGTH");

            string password = Decrypt(encryptedPassword);
            if (password == null) return new Reply(HttpStatusCode.BadRequest, "DECRYPTION_ERROR");
            if (password.Length < 4 || Encoding.UTF8.GetByteCount(password) > 200) return new Reply(HttpStatusCode.BadRequest, "WRONG_PASSWORD_LENGTH");

            Account account = new Account() {
                login        = login,
                nickname     = string.IsNullOrWhiteSpace(nickname) ? login : nickname.Trim(),
                passwordSalt = RandomBytes(16),
                token        = ToHex(RandomBytes(16))
            };
            account.passwordHash = HashPassword(password, account.passwordSalt);

            lock (stateLock) {
                if (accountsByLogin.ContainsKey(login)) return new Reply(HttpStatusCode.Conflict, "LOGIN_TAKEN");
                accountsByLogin[login]         = account;
                accountsByToken[account.token] = account;
            }
            return new Reply(HttpStatusCode.OK, account.token);
        }

        private Reply CheckPassword(string login, string urlSafePassword) {
            Account account;
            lock (stateLock) {
                if (!accountsByLogin.TryGetValue(login.Trim().ToLower(), out account)) return new Reply(HttpStatusCode.NotFound, "UNKNOWN_USER");
            }

            string password = Decrypt(urlSafePassword.Replace('-', '+').Replace('_', '/'));
            if (password == null || !HashPassword(password, account.passwordSalt).SequenceEqual(account.passwordHash)) {
                return new Reply(HttpStatusCode.BadRequest, "WRONG_PASSWORD");
            }
            return UserReply(account);
        }

        private Reply CheckToken(string token) {
            Account account = FindAccount(token);
            if (account == null) return new Reply(HttpStatusCode.NoContent);
            return UserReply(account);
        }

        private Reply IncrementStatistic(Dictionary<string, string> form) {
            form.TryGetValue("token", out string token);
            if (!form.TryGetValue("statistic", out string statistic) || statistic.Length == 0) return new Reply(HttpStatusCode.BadRequest, "MISSING_STATISTIC");

            Account account = FindAccount(token);
            if (account == null) return new Reply(HttpStatusCode.NoContent);

            lock (stateLock) {
                account.statistics.TryGetValue(statistic, out int count);
                account.statistics[statistic] = count + 1;
                return new Reply(HttpStatusCode.OK, (count + 1).ToString());
            }
        }

        /// <summary>
        /// The badge field is Base64(RSA(token + "~" + badge name)).
        /// </summary>
        private Reply UnlockBadge(Dictionary<string, string> form) {
            form.TryGetValue("badge", out string encryptedClaim);
            string claim  = Decrypt(encryptedClaim);
            int separator = claim?.LastIndexOf('~') ?? -1;
            if (separator < 0) return new Reply(HttpStatusCode.BadRequest, "DECRYPTION_ERROR");

            Account account = FindAccount(claim.Substring(0, separator));
            if (account == null) return new Reply(HttpStatusCode.NoContent);

            lock (stateLock) {
                account.badges.Add(claim.Substring(separator + 1));
            }
            return new Reply(HttpStatusCode.OK);
        }

        private Account FindAccount(string token) {
            lock (stateLock) {
                return token != null && accountsByToken.TryGetValue(token, out Account account) ? account : null;
            }
        }

        private static Reply UserReply(Account account) {
            string json = JsonConvert.SerializeObject(new UserItem() { nickname = account.nickname, token = account.token });
            return new Reply(HttpStatusCode.OK, json) { contentType = "application/json" };
        }
        #endregion

        #region Tracks
        private Reply GetTracks() {
            List<TrackItem> items;
            lock (stateLock) {
                items = tracksByCode.Values.ToList();
            }
            return new Reply(HttpStatusCode.OK, JsonConvert.SerializeObject(items)) { contentType = "application/json" };
        }

        private Reply GetTrackByID(string code) {
            TrackItem item;
            lock (stateLock) {
                if (!tracksByCode.TryGetValue(code.Trim().ToUpper(), out item)) return new Reply(HttpStatusCode.NoContent);
            }
            return new Reply(HttpStatusCode.OK, JsonConvert.SerializeObject(item)) { contentType = "application/json" };
        }

        private Reply AddTrack(string token, byte[] data) {
            if (FindAccount(token) == null) return new Reply(HttpStatusCode.NoContent);
            if (data.Length > MAX_TRACK_SIZE) return new Reply(HttpStatusCode.RequestEntityTooLarge, "TOO_LARGE");

            string error = TrackFiles.Read(data, out SerializationReadyTrack track, out byte[] png);
            if (error != null) return new Reply(HttpStatusCode.BadRequest, error);
            Guid guid = track.trackInfo.id;

            lock (stateLock) {
                if (tracksByGuid.TryGetValue(guid, out TrackItem existing)) {
                    return new Reply(HttpStatusCode.BadRequest, "ALREADY_EXISTS\n" + existing.id);
                }

                string code = NewCode();
                if (code == null) return new Reply(HttpStatusCode.InternalServerError, "NO_CODE_LEFT");

                TrackItem item = new TrackItem() {
                    id       = code,
                    data     = TrackFiles.WithOnlineID(png, track, code),
                    creation = DateTime.UtcNow
                };
                tracksByCode[code] = item;
                tracksByGuid[guid] = item;
                return new Reply(HttpStatusCode.OK, code);
            }
        }

        /// <summary>
        /// A track that carries a new record replaces the stored track with the same GUID, keeping
        /// its share code.
        /// </summary>
        private Reply NewRecord(string token, byte[] data) {
            if (FindAccount(token) == null) return new Reply(HttpStatusCode.NoContent);
            if (data.Length > MAX_TRACK_SIZE) return new Reply(HttpStatusCode.RequestEntityTooLarge, "TOO_LARGE");

            string error = TrackFiles.Read(data, out SerializationReadyTrack track, out byte[] png);
            if (error != null) return new Reply(HttpStatusCode.BadRequest, error);

            lock (stateLock) {
                if (!tracksByGuid.TryGetValue(track.trackInfo.id, out TrackItem item)) return new Reply(HttpStatusCode.NotFound, "UNKNOWN_TRACK");
                item.data = TrackFiles.WithOnlineID(png, track, item.id);
                return new Reply(HttpStatusCode.OK, item.id);
            }
        }

        /// <summary>
        /// Four letters A to I not given to any other track; null when every code is taken.
        /// </summary>
        private string NewCode() {
            int codeCount = (int)Math.Pow(CODE_LETTERS.Length, 4);
            if (tracksByCode.Count >= codeCount) return null;

            while (true) {
                int number = random.Next(codeCount);
                char[] code = new char[4];
                for (int i = 3; i >= 0; i--) {
                    code[i] = CODE_LETTERS[number % CODE_LETTERS.Length];
                    number /= CODE_LETTERS.Length;
                }
                string text = new string(code);
                if (!tracksByCode.ContainsKey(text)) return text;
            }
        }
        #endregion

        #region Helpers
        /// <summary>
        /// Reverses the game's Encrypter: Base64 of RSA with OAEP padding over UTF-8 text. Null when it
        /// cannot be read.
        /// </summary>
        private string Decrypt(string base64) {
            if (string.IsNullOrEmpty(base64)) return null;
            try {
                lock (rsa) {
                    return Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(base64), true));
                }
            } catch (FormatException) {
                return null;
            } catch (CryptographicException) {
                return null;
            }
        }

        private static byte[] HashPassword(string password, byte[] salt) {
            using (var pbkdf2 = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password), salt, 10000)) {
                return pbkdf2.GetBytes(32);
            }
        }

        private static byte[] RandomBytes(int count) {
            byte[] bytes = new byte[count];
            using (var generator = RandomNumberGenerator.Create()) {
                generator.GetBytes(bytes);
            }
            return bytes;
        }

        private static string ToHex(byte[] bytes) => string.Concat(bytes.Select(o => o.ToString("x2")));

        private static byte[] ReadBody(HttpListenerRequest request) {
            using (var memory = new MemoryStream()) {
                request.InputStream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        private static Dictionary<string, string> ParseQuery(string query) {
            var values = new Dictionary<string, string>();
            foreach (string pair in query.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries)) {
                string[] keyValue = pair.Split(new[] { '=' }, 2);
                values[Uri.UnescapeDataString(keyValue[0])] = keyValue.Length > 1 ? Uri.UnescapeDataString(keyValue[1]) : "";
            }
            return values;
        }

        /// <summary>
        /// Reads the text fields of a multipart/form-data body, as HttpClient's
        /// MultipartFormDataContent writes them.
        /// </summary>
        private static Dictionary<string, string> ParseForm(HttpListenerRequest request) {
            var values = new Dictionary<string, string>();
            string contentType = request.ContentType ?? "";
            int boundaryStart  = contentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            if (boundaryStart < 0) return values;

            string boundary = "--" + contentType.Substring(boundaryStart + "boundary=".Length).Split(';')[0].Trim().Trim('"');
            string body     = Encoding.UTF8.GetString(ReadBody(request));

            foreach (string part in body.Split(new[] { boundary }, StringSplitOptions.None)) {
                int headerEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (headerEnd < 0) continue;

                string headers = part.Substring(0, headerEnd);
                int nameStart  = headers.IndexOf("name=", StringComparison.OrdinalIgnoreCase);
                if (nameStart < 0) continue;

                string name  = headers.Substring(nameStart + "name=".Length).Split(';', '\r', '\n')[0].Trim().Trim('"');
                string value = part.Substring(headerEnd + 4);
                if (value.EndsWith("\r\n")) value = value.Substring(0, value.Length - 2);
                values[name] = value;
            }
            return values;
        }
        #endregion
    }
}
