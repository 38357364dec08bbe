/*
 * Wraps one shared HttpClient with a six-second timeout to talk to the content server's HTTP API
 * for tracks, records, statistics, badges, accounts and tokens. The public methods build a route
 * string and an optional body, then hand off to one of three private helpers that run the request
 * on a thread-pool task. On completion, those helpers enqueue the caller's handler on
 * UnityMainThreadDispatcher, so status handling and callbacks run on Unity's main thread. Handlers
 * map HTTP status codes to results, usually a localized message looked up under "errors/".
 * CheckTokenAsync differs: it awaits the request itself and returns a TokenCheckResult. Every URL
 * comes from GetRoutePath, which re-reads the network settings on each call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ContentServer.API.Items;
using DalnoVo.Cryptography;
using Newtonsoft.Json;
using ObvoTia.Shared.Encryption;
using UnityEngine;

public class ContentServerHTTPClient {

    // http://wikiless.org/wiki/Docomo_Pictogrammes
    public static readonly (string, string)[] codeElements = {
        ("🚙", "#0000ff"), // Caisse kangoo,
        ("❤", "#ff1493"), // Coeur,
        ("🏠", "#00ff7f"), // Maison,
        ("🌙", "#6a5acd"), // Lune,
        ("🐱", "#ffdab9"), // Chat,
        ("⚡", "#ffff00"), // éclair,
        ("☀", "#ff4500"), // soleil,
        ("💣", "#111111"), // bombe,
        ("☎", "#00ffff"), // téléphone,
    };

    /// <summary>
    /// Result of CheckTokenAsync. Exactly one of newName and errorMessage carries text, chosen by
    /// isTokenOk, and the other stays empty. isCSReachable separates an answer from the server from
    /// a failed connection.
    /// </summary>
    public struct TokenCheckResult {
        public bool isTokenOk;
        public string errorMessage;
        public bool isCSReachable;
        public string newName;
        
        /// <summary>
        /// The third argument is read as the nickname when isTokenOk is true and as an error code
        /// otherwise. For example, (false, true, "UNKNOWN_USER") gives errorMessage "UNKNOWN_USER"
        /// and newName "". Both strings are set to "" first because a struct constructor must
        /// assign every field.
        /// </summary>
        public TokenCheckResult(bool isTokenOk, bool isCSReachable, string errorMessageOrNewName) {
            this.isTokenOk = isTokenOk;
            this.isCSReachable = isCSReachable;
            newName = "";
            errorMessage = "";
            if (isTokenOk) {
                newName = errorMessageOrNewName;
            } else {
                errorMessage = errorMessageOrNewName;
            }
        }
    }

    /// <summary>
    /// IncrementStat sends these by name through ToString, so renaming a member changes the text
    /// the server receives. The integer values are not sent.
    /// </summary>
    public enum EStat : int {
        RACES_LAUNCHED,
        TIMES_LOGGED_IN,
        RUSTIC_RACES,
        KANGOO_RACES,
        QUATRO_RACES,
        WEEKEND_RACES,
        TRUCK_RACES,
        REPLACED_COUNT,
        DETHRONED_COUNT,
        TRACKS_MADE,
    }
    
    /// <summary>
    /// UnlockBadge encrypts the member name, not the byte value, so the name is what reaches the
    /// server.
    /// </summary>
    public enum EBadge : byte {
        FULL_TEAM = 9,
        CLOSE_ONE = 19,
    }
    /// <summary>
    /// Applied to the shared HttpClient in the constructor and quoted in the timeout log messages
    /// of the helpers.
    /// </summary>
    private const byte timeoutSeconds = 6;

    /// <summary>
    /// Created once and reused by every request, including those running concurrently on pool
    /// threads started by the helpers.
    /// </summary>
    private HttpClient httpClient;


    /// <summary>
    /// Evaluated on every request, so a changed address or port takes effect on the next call. Port
    /// 80 is left out: host "h" with port 8080 gives "h:8080", while port 80 gives just "h".
    /// </summary>
    private string apiURL => Path.Combine($"{Game.network.API_RESOLVED_ADDR}{(Game.network.API_PORT == 80 ? "" : $":{Game.network.API_PORT}")}");

    public ContentServerHTTPClient() {
        httpClient = new HttpClient();
        // When this timeout elapses, HttpClient throws TaskCanceledException. Each helper and
        // CheckTokenAsync catch that exception separately.
        httpClient.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
    }

    /// <summary>
    /// Turns a letter code into a run of colored pictograms for rich-text display. For "AC" the
    /// result is the first pictogram inside its color tag, followed by the third inside its own
    /// tag.
    /// </summary>
    public static string AlphaCodeToDocomoRichText(string alphacode) {
        string str = "";

        try {
            foreach (char c in alphacode) {
                // A character outside A..I gives a negative or too-large index, and the array
                // access below throws IndexOutOfRangeException.
                int charIndex = Convert.ToInt32(c) - 'A';
                string pictogram = codeElements[charIndex].Item1;
                string colorHex = codeElements[charIndex].Item2;
                str += $"<color={colorHex}>" +$"{pictogram}" + $"</color>";
            }
        } catch (IndexOutOfRangeException e) {
            LowDebug.LogWarning($"Invalid docomo code for string: [{alphacode}] - could not give code to player");
        }

        return str;
    }

    /// <summary>
    /// Downloads the full track list with progress reporting, then decodes and sorts it away from
    /// the main thread. The callback receives the tracks in ascending id order, on the main thread.
    /// On an empty body or a JSON error it is not invoked; only a log entry is written.
    /// </summary>
    public void GetTracks(Action<List<TrackItem>> callback, IProgress<float> progress)
    {
        string path = "get_tracks";
        LowDebug.Log("Preparing GET_TRACKS request...");
        GETDownloadWithCallback(path, (response) => {
            if (response.Length == 0) {
                LowDebug.LogError("Unexpected! API answered with no bytes");
                return;
            }
            LowDebug.Log("Finished request. Reading and processing data...");
            // GETDownloadWithCallback delivers the bytes on the main thread. UTF-8 decoding and
            // JSON parsing are therefore moved back to a pool thread, and only the finished list
            // is re-enqueued to the main thread.
            Task.Run(delegate {
                string textValue = String.Empty;
                try {
                    textValue = Encoding.UTF8.GetString(response);
                    // Sorting by id makes the order independent of the order the server returned.
                    var items = JsonConvert.DeserializeObject<List<TrackItem>>(textValue).OrderBy(o => o.id).ToList();
                    LowDebug.Log("All is done, sending back the data");
                    UnityMainThreadDispatcher.Instance().Enqueue(() => { callback.Invoke(items); });
                } catch (JsonException e) {
                    LowDebug.LogError(e);
                    LowDebug.LogError(textValue);
                }
            });
        }, progress);
    }

    /// <summary>
    /// Fetches one track by its letter code. The callback receives a parsed TrackItem only for
    /// status 200. Any other success code, such as 204, and every error status give null.
    /// </summary>
    public void GetMapByID(string alphacode, Action<TrackItem> callback) {
        string path = "get_track_by_id/" + alphacode;
        GETWithCallback(path, response => {
            if (response.IsSuccessStatusCode) {
                if (response.StatusCode == System.Net.HttpStatusCode.OK) {
                    // GETWithCallback returns once the headers arrive, so this .Result waits for
                    // the rest of the body on the thread running the handler.
                    var item = JsonConvert.DeserializeObject<TrackItem>(response.Content.ReadAsStringAsync().Result);
                    callback.Invoke(item);
                } else {
                    callback.Invoke(null);
                }
            } else {
                LowDebug.LogError("Unexpected! API answered " + response.StatusCode);
                callback.Invoke(null);
            }
            // Disposed only after the body has been read and the callback has returned.
            response.Dispose();
        });
    }
    
    /// <summary>
    /// POSTs a request to add one to a named statistic for the local player's token. The outcome is
    /// only logged and nothing is returned to the caller.
    /// </summary>
    public void IncrementStat(EStat stat) {
        // ignore login status (honor stats, keep the right number)
        if (!Game.network.isLoggedIn) {
            return;
        }

        // ignore statistics (don't even internally register)
        if (Game.i.disableStatistics) {
            return;
        }

        string path = "increment_statistic";

        // The "statistic" field holds the enum name, for example "TRACKS_MADE", and "token" holds
        // the local player's token.
        var form = new MultipartFormDataContent();
        form.Add(new StringContent(stat.ToString()), "statistic");
        form.Add(new StringContent(Game.i.localPlayer.token), "token");

        LowDebug.Log($"POSTing stat {stat}...");
        POSTWithCallback(path, (response) => {
            LowDebug.Log($"POSTing stat {stat} increment resulted in {response.StatusCode}");
        }, form);
    }
    
    /// <summary>
    /// Uses the same login and statistics guards as IncrementStat, plus a key check. The encryption
    /// and POST run inside a new Task, so the caller does not wait on them.
    /// </summary>
    public void UnlockBadge(EBadge badge) {
        LowDebug.Log($"Preparing to unlock badge {badge} directly...");
        // ignore login status (honor badges, don't do anything)
        if (!Game.network.isLoggedIn) {
            return;
        }

        // ignore statistics (don't even internally register)
        if (Game.i.disableStatistics) {
            return;
        }
        
        // If Disk.LoadKeys returns false, nothing is sent. The encryption below therefore runs
        // only after it has reported success.
        if (!Disk.LoadKeys()) {
            return;
        }
        
        LowDebug.Log($"Let's unlock badge {badge} now");

        new Task(() => {
            string path = "unlock_badge";

            var form = new MultipartFormDataContent();
            // The plaintext is the token, '~' and the badge name, for example "<token>~CLOSE_ONE".
            // The encrypted bytes are Base64-encoded to fit in a text form field. The token is not
            // sent in any other field.
            string encryptedBadge = Convert.ToBase64String(Encrypter.Encrypt(Game.i.localPlayer.token +"~"+ badge.ToString()));
            form.Add(new StringContent(encryptedBadge), "badge");
        
            LowDebug.Log($"POSTing badge {badge}...");
            POSTWithCallback(path, (response) => {
                LowDebug.Log($"POSTing badge {badge} unlock resulted in {response.StatusCode}");
            }, form);
        }).Start();
    }


    /// <summary>
    /// The callback runs only on a success status. On any failure, including the 408 that
    /// GETWithCallback creates for timeouts and exceptions, only a warning is logged and the caller
    /// is not called back.
    /// </summary>
    public void Ping(Action callback)
    {
        string path = "hello";
        GETWithCallback(path, (response) => {
            if (response.IsSuccessStatusCode)
            {
                callback();
            } else {
                LowDebug.LogWarning("Could not ping content server (unreachable?)");
            }
        });
    }

    /// <summary>
    /// On success the raw response body is passed as the key string. On any failure status,
    /// including the synthetic 408, the callback receives null.
    /// </summary>
    public void GetPubKey(Action<string> callback)
    {
        string path = "get_pubkey";
        GETWithCallback(path, (response) => {
            if (response.IsSuccessStatusCode) {
                callback(response.Content.ReadAsStringAsync().Result);
            } else {
                LowDebug.LogError("Could NOT get pubkey from content server! This should never happen. Why was this key requested if the cs is offline?");
                callback(null);
            }
        });
    }
    
    /// <summary>
    /// Posts the account fields as multipart form data. The callback receives a (token, error) pair
    /// with one side set: the trimmed token on 200, or a localized message on failure. For a 400
    /// whose body is not WRONG_LOGIN_LENGTH, the callback is not invoked.
    /// </summary>
    public void RegisterUser(string login, string hashedPassword, string nickName, string steamId = null, Action<(string, string)> callback = null)
    {
        string path = "register_account";

        var form = new MultipartFormDataContent();
        form.Add(new StringContent(login), "login");
        form.Add(new StringContent(hashedPassword), "password");
        form.Add(new StringContent(nickName), "nickName");
        // A null steamId is sent as an empty field, so the form always carries all four parts.
        form.Add(new StringContent(steamId ?? ""), "steamId");

        POSTWithCallback(path, (response) => {

            switch (response.StatusCode) {
                case System.Net.HttpStatusCode.OK:

                    // Trim removes surrounding whitespace, such as a trailing newline, from the
                    // returned token.
                    string token = response.Content.ReadAsStringAsync().Result.Trim();
                    callback?.Invoke((token, null));
                    break;
                case System.Net.HttpStatusCode.BadRequest: // BAD REQUEST = 400
                    string resultBad = response.Content.ReadAsStringAsync().Result;

                    // Only this one 400 body is mapped to a localization key, built as "errors/"
                    // followed by the body.
                    if (resultBad == "WRONG_LOGIN_LENGTH") {
                        callback?.Invoke((null, Localization.Get("errors/" + resultBad)));
                    } else {
                        LowDebug.LogError("Unexpected! API answered " + response.StatusCode + "(" + resultBad + ")");
                    }
                    break;
                case System.Net.HttpStatusCode.Unauthorized: // UNAUTHORIZED (no ownership steam) 401

                    LowDebug.LogWarning("No steam ownership. Cannot allow registration");
                    callback?.Invoke((null, Localization.Get("errors/UNKNOWN_ERROR")));
                    break;
                case System.Net.HttpStatusCode.Forbidden: { // BANNED USER 403
                    string banReason = response.Content.ReadAsStringAsync().Result;
                    LowDebug.LogError("User is banned! Ban reason: " + banReason);
                    // The server's ban reason is appended on its own line under the localized
                    // banned message.
                    callback?.Invoke((null, Localization.Get("errors/BANNED_USER") + "\n" + banReason));
                }
                    break;
                case System.Net.HttpStatusCode.InternalServerError: // SERVER ERROR 500
                    callback?.Invoke((null, Localization.Get("errors/SERVER_ERROR")));
                    break;
                // This branch also catches the synthetic 408 that POSTWithCallback creates on a
                // timeout or exception, which ends as UNKNOWN_ERROR.
                default:
                    LowDebug.LogError("Unexpected! API answered " + response.StatusCode + "(" + response.Content.ReadAsStringAsync().Result + ")");
                    callback?.Invoke((null, Localization.Get("errors/UNKNOWN_ERROR")));
                    break;
            }
        }, form);
    }
    
    /// <summary>
    /// Uploads raw track bytes, with the token placed in the route. The callback's arguments are
    /// (id, error): the new or existing track id on success, or a localized message on failure.
    /// Every status path invokes the callback exactly once.
    /// </summary>
    public void AddTrack(string token, byte[] contents, Action<string, string> callback) {
        
        string route = $"add_track/{token}";
        var bytes = new ByteArrayContent(contents);

        POSTWithCallback(route, (response) => {

            switch (response.StatusCode) {

                case System.Net.HttpStatusCode.OK: {
                    string id = response.Content.ReadAsStringAsync().Result.Trim();
                    callback(id, null);
                }
                break;
                
                case System.Net.HttpStatusCode.NoContent: 
                    // A 204 from this route is reported to the user under the OUTDATED_TOKEN key.
                    callback(null, Localization.Get("errors/OUTDATED_TOKEN"));
                    break;
                
                case System.Net.HttpStatusCode.BadRequest: {
                    string content = response.Content.ReadAsStringAsync().Result;
                    List<string> contentToGetError = new List<string>();
                    
                    contentToGetError.Add("UNFINISHABLE");
                    contentToGetError.Add("DECODING_ERROR");
                    contentToGetError.Add("VERSION_MISMATCH");
                    // These three bodies double as localization keys. For example,
                    // "VERSION_MISMATCH" becomes "errors/VERSION_MISMATCH".
                    if (contentToGetError.Contains(content)) {
                        LowDebug.LogWarning($"Tried to upload a map but got error {content} for response");
                        callback(null, Localization.Get("errors/" + content));
                        break;
                    }
                    // A duplicate upload comes back as two lines: "ALREADY_EXISTS" followed by the
                    // existing id. That id is treated as a success, so the body
                    // "ALREADY_EXISTS\nABC" gives callback("ABC", null).
                    string[] splitted = content.Split('\n');
                    if (splitted.Length > 1 && splitted[0] == "ALREADY_EXISTS") {
                        LowDebug.LogWarning($"Tried to upload a map that already exists (sent back success anyway)");
                        callback(splitted[1], null);
                        break;
                    }
                    LowDebug.LogError("Unexpected! API answered " + response.StatusCode + "(" + content + ")");
                    callback(null, Localization.Get("errors/UNKNOWN_ERROR"));
                    break;
                }
                
                case System.Net.HttpStatusCode.Forbidden: { // BANNED USER 403
                    string banReason = response.Content.ReadAsStringAsync().Result;
                    LowDebug.LogError("User is banned! Ban reason: " + banReason);
                    callback(null, Localization.Get("errors/BANNED_USER") + "\n" + banReason);
                }
                break;
                
                case System.Net.HttpStatusCode.RequestEntityTooLarge: 
                    callback(null, Localization.Get("errors/TOO_LARGE"));
                    break;
                
                case System.Net.HttpStatusCode.InternalServerError: // SERVER ERROR 500
                    // Unlike RegisterUser, a 500 here maps to the UNKNOWN_ERROR key rather than
                    // SERVER_ERROR.
                    callback(null, Localization.Get("errors/UNKNOWN_ERROR"));
                    break;

                default:
                    LowDebug.LogError("Unexpected! API answered " + response.StatusCode + "(" + response.Content.ReadAsStringAsync().Result + ") when calling " + route);
                    callback(null, Localization.Get("errors/UNKNOWN_ERROR"));
                    break;
            }
        }, bytes);
    }

    /// <summary>
    /// Follows the same upload protocol and status parsing as AddTrack, but posts to new_record and
    /// takes no callback. Every outcome is only written to the log.
    /// </summary>
    public void SumitNewRecordOnTrack(string token, byte[] contents) {
        string route = $"new_record/{token}";
        var bytes = new ByteArrayContent(contents);

        POSTWithCallback(route, (response) => {

            switch (response.StatusCode) {

                case System.Net.HttpStatusCode.OK:
                    string id = response.Content.ReadAsStringAsync().Result.Trim();
                    LowDebug.Log("Submitted record successfully!");
                    break;
                
                case System.Net.HttpStatusCode.NoContent: 
                    LowDebug.LogWarning("Token is outdated for the local player!! They should log in again");
                    break;
                
                case System.Net.HttpStatusCode.BadRequest: {
                    string content = response.Content.ReadAsStringAsync().Result;
                    List<string> contentToGetError = new List<string>();
                    
                    contentToGetError.Add("UNFINISHABLE");
                    contentToGetError.Add("DECODING_ERROR");
                    contentToGetError.Add("VERSION_MISMATCH");
                    if (contentToGetError.Contains(content)) {
                        LowDebug.LogWarning($"Tried to upload a map but got error {content} for response");
                        break;
                    }
                    string[] splitted = content.Split('\n');
                    // The same two-line ALREADY_EXISTS body as in AddTrack is recognized, but here
                    // it is only logged.
                    if (splitted.Length > 1 && splitted[0] == "ALREADY_EXISTS") {
                        LowDebug.LogWarning($"Tried to upload a map that already exists (sent back success anyway)");
                        break;
                    }
                    LowDebug.LogError("Unexpected! API answered " + response.StatusCode + "(" + content + ")");
                    break;
                }
                
                case System.Net.HttpStatusCode.Forbidden: { // BANNED USER 403
                    string banReason = response.Content.ReadAsStringAsync().Result;
                    LowDebug.LogError("User is banned! Ban reason: " + banReason);
                }
                break;
                
                case System.Net.HttpStatusCode.RequestEntityTooLarge: 
                    LowDebug.LogError("TOO_LARGE " + response.Content.ReadAsStringAsync().Result);
                    break;
                
                case System.Net.HttpStatusCode.InternalServerError: // SERVER ERROR 500
                    LowDebug.LogError("UNKNOWN_ERROR " + response.Content.ReadAsStringAsync().Result);
                    break;

                default:
                    LowDebug.LogError("Unexpected! API answered " + response.StatusCode + "(" + response.Content.ReadAsStringAsync().Result + ") when calling " + route);
                    break;
            }
        }, bytes);
    }
    
    /// <summary>
    /// Awaitable counterpart of CheckToken that returns a TokenCheckResult instead of using a
    /// callback. It reports connection failures with isCSReachable set to false, which lets callers
    /// tell an offline server from a rejected token.
    /// </summary>
    public async Task<TokenCheckResult> CheckTokenAsync(string token, string steamId) {
        // A null or empty token is answered locally without any request, with the same result as a
        // server reply of UNKNOWN_USER.
        if (string.IsNullOrEmpty(token)) {
            return new TokenCheckResult(false, true, "UNKNOWN_USER");
        }

        // steamId is interpolated as given, so a null value becomes an empty query value.
        string path = $"check_token/{token}?steamId={steamId}";
        
        Uri uri = new Uri(GetRoutePath(path));
        HttpResponseMessage response;
        try {
            // No ResponseHeadersRead option is passed, so the default completion buffers the body
            // before the await finishes. The .Result reads below then work on content already
            // received.
            response = await httpClient.GetAsync(uri);
        } catch (TaskCanceledException e) {
            LowDebug.Log($"GET on {uri} triggered a TaskCanceledException (no path to host? api is down?) Details below:\n{e}");
            return new TokenCheckResult(false, false, "UNREACHABLE");
        }
        catch (HttpRequestException e) {
            LowDebug.Log($"GET on {uri} triggered a HTTPRequestException (bad address?) Details below:\n{e}");
            return new TokenCheckResult(false, false, "UNREACHABLE");
        }
        
        if (response == null) {
            return new TokenCheckResult(false, false, "UNKNOWN_ERROR");
        }
        TokenCheckResult result;
        switch (response.StatusCode) {
            case System.Net.HttpStatusCode.OK: {
                var item = JsonConvert.DeserializeObject<UserItem>(response.Content.ReadAsStringAsync().Result);
                result = new TokenCheckResult(true, true, item.nickname);
                break;
            }
            case System.Net.HttpStatusCode.NoContent:
                result = new TokenCheckResult(false, true, "UNKNOWN_USER");
                break;
            case System.Net.HttpStatusCode.Forbidden:
                // The ban reason follows "BANNED_USER" on a new line inside errorMessage.
                result = new TokenCheckResult(false, true, "BANNED_USER\n" + response.Content.ReadAsStringAsync().Result);
                break;
            default:
                LowDebug.LogError("Unexpected! API answered " + response.StatusCode);
                LowDebug.LogError(await response.Content.ReadAsStringAsync());
                result = new TokenCheckResult(false, true, "SERVER_ERROR");
                break;
        }
        response.Dispose();
        return result;
    }
    
    /// <summary>
    /// Checks credentials, passing the password, login and steamId in the URL. The callback
    /// receives the UserItem on 200 and null on each listed failure status. For any other status,
    /// including the synthetic 408, it is not invoked.
    /// </summary>
    public void CheckLoginPassword(string login, string encodedPassword, string steamId = null, Action<UserItem?> callback = null) {
        string path = $"check_password/{login}?password={encodedPassword}&steamId={steamId}";
        GETWithCallback(path, (response) => {
            switch (response.StatusCode) {
                case System.Net.HttpStatusCode.OK:
                    var user = JsonConvert.DeserializeObject<UserItem>(response.Content.ReadAsStringAsync().Result);
                    callback?.Invoke(user);
                    break;
                case System.Net.HttpStatusCode.BadRequest: // wrong password
                    LowDebug.LogWarning("Wrong password!");
                    callback?.Invoke(null);
                    break;
                case System.Net.HttpStatusCode.Unauthorized: // no steam ownership
                    LowDebug.LogWarning("No steam ownership! Cannot log in.");
                    callback?.Invoke(null);
                    break;
                case System.Net.HttpStatusCode.NoContent: // user does not exist
                case System.Net.HttpStatusCode.NotFound:
                    LowDebug.LogWarning("User does NOT exist! : " + response.StatusCode);
                    callback?.Invoke(null);
                    break;
                case System.Net.HttpStatusCode.Forbidden: // user is banned
                    LowDebug.LogError("User is banned! Ban reason: " + response.Content.ReadAsStringAsync().Result);
                    callback?.Invoke(null);
                    break;
                default:
                    LowDebug.LogError("Unexpected! API answered " + response.StatusCode);
                    break;
            }
            response.Dispose();
        });
    }
    
    /// <summary>
    /// Callback counterpart of CheckTokenAsync. Unlike CheckLoginPassword, every status path here
    /// invokes the callback, with null for anything but 200.
    /// </summary>
    public void CheckToken(string token, string steamId, Action<UserItem?> callback) {
        string path = $"check_token/{token}?steamId={steamId}";
        GETWithCallback(path, (response) => {
            switch (response.StatusCode) {
                case System.Net.HttpStatusCode.OK: {
                    var user = JsonConvert.DeserializeObject<UserItem>(response.Content.ReadAsStringAsync().Result);
                    callback(user);
                }
                    break;
                case System.Net.HttpStatusCode.NoContent:
                case System.Net.HttpStatusCode.NotFound:
                    LowDebug.LogWarning("User does NOT exist!");
                    callback(null);
                    break;
                case System.Net.HttpStatusCode.Forbidden:
                    LowDebug.LogError("User is banned! Ban reason: " + response.Content.ReadAsStringAsync().Result);
                    callback(null);
                    break;
                default:
                    LowDebug.LogError("Unexpected! API answered " + response.StatusCode);
                    callback(null);
                    break;
            }
            response.Dispose();
        });
    }

    /// <summary>
    /// Runs the POST on the thread pool and hands a response to the callback on the main thread. A
    /// timeout or any other exception becomes a synthetic 408 with an empty body. Callers' status
    /// switches then reach their default branch instead of seeing an exception.
    /// </summary>
    private void POSTWithCallback(string url, Action<HttpResponseMessage> callback, HttpContent body = null) {
        string route = GetRoutePath(url);
        DateTime requestStart = DateTime.Now;
        Task.Run(async () => {
            try {
                HttpResponseMessage response = await httpClient.PostAsync(route, body);
                // The request body is disposed once the POST completes, so each call needs its own
                // content object.
                body.Dispose();
                // The response is passed on without being disposed; the callback decides when to
                // release it.
                UnityMainThreadDispatcher.Instance().Enqueue(() => { callback(response); });
            } catch (TaskCanceledException e) {
                LowDebug.LogError($"The HTTP client probably timed out: post request on ${route} lasted {(DateTime.Now - requestStart).TotalMilliseconds / 1000} seconds (timeout is {timeoutSeconds}.\nEither the server is down, or the client connection is unstable or too slow.");
                // The empty StringContent lets handlers that read Content get an empty string for
                // the synthetic response.
                UnityMainThreadDispatcher.Instance().Enqueue(() => { callback(new HttpResponseMessage(System.Net.HttpStatusCode.RequestTimeout) { Content = new StringContent("") }); });
            } catch (Exception e) {
                LowDebug.LogError("POSTWithCallback error on call " + route + ". Returning status zero.");
                LowDebug.LogError(e);
                LowDebug.LogError(e.InnerException);
                UnityMainThreadDispatcher.Instance().Enqueue(() => { callback(new HttpResponseMessage(System.Net.HttpStatusCode.RequestTimeout) { Content = new StringContent("") }); });
            }
        });
    }

    /// <summary>
    /// Streams the whole body into memory while reporting progress to progressCallback, then passes
    /// the byte array to the callback on the main thread. If any exception occurs, only log entries
    /// are written and the callback never runs.
    /// </summary>
    private void GETDownloadWithCallback(string url, Action<byte[]> callback, IProgress<float> progressCallback) {
        Task.Run(async () => {
            string route = GetRoutePath(url);
            DateTime requestStart = DateTime.Now;
            try {
                byte[] data;
                using (MemoryStream ms = new MemoryStream()) {
                    await httpClient.DownloadAsync(route, ms, progressCallback);
                    // ToArray copies the buffered bytes after the download has finished, before
                    // the stream is disposed.
                    data = ms.ToArray();
                }

                UnityMainThreadDispatcher.Instance().Enqueue(() => { callback(data); });
            } catch (TaskCanceledException e) {
                LowDebug.LogError($"The HTTP client probably timed out: request on ${route} lasted {(DateTime.Now - requestStart).TotalMilliseconds / 1000} seconds (timeout is {timeoutSeconds}.\nEither the server is down, or the client connection is unstable or too slow.");
            } catch (Exception e) {
                LowDebug.LogError("GETWithCallback error on call " + route);
                LowDebug.LogError(e);
                LowDebug.LogError(e.InnerException);
            }
        });
    }

    
    /// <summary>
    /// Completes as soon as the headers arrive because of ResponseHeadersRead, so the body may
    /// still be arriving when a handler reads it. A timeout or any other exception becomes a
    /// synthetic 408 response, without setting Content as POSTWithCallback does.
    /// </summary>
    private void GETWithCallback(string url, Action<HttpResponseMessage> callback) {
        Task.Run(async () => {
            DateTime requestStart = DateTime.Now;
            try {
                HttpResponseMessage response = await httpClient.GetAsync(GetRoutePath(url), HttpCompletionOption.ResponseHeadersRead);
                UnityMainThreadDispatcher.Instance().Enqueue(() => { callback(response); });
            }
            catch (TaskCanceledException e) {
                LowDebug.LogError($"The HTTP client probably timed out: request on ${url} lasted {(DateTime.Now - requestStart).TotalMilliseconds / 1000} seconds (timeout is {timeoutSeconds}.\nEither the server is down, or the client connection is unstable or too slow.");
                UnityMainThreadDispatcher.Instance().Enqueue(() => { callback(new HttpResponseMessage(System.Net.HttpStatusCode.RequestTimeout)); });
            }
            catch (Exception e) {
                LowDebug.LogError("GETWithCallback error on call " + url + ":");
                LowDebug.LogError(e);
                LowDebug.LogError(e.InnerException);
                UnityMainThreadDispatcher.Instance().Enqueue(() => { callback(new HttpResponseMessage(System.Net.HttpStatusCode.RequestTimeout)); });
            }
        });
    }

    private string GetRoutePath(string url) {
        return "http://" + apiURL + "/" + url;
    }
}
