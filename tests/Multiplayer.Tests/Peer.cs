/*
 * Runs one game instance as a child process that a multiplayer test drives through stdin and
 * stdout. Main points the Application paths at the folder given as the first argument and starts a
 * reader thread that queues stdin lines. It then loads the example scene and loops one engine step
 * at a time, handing queued commands to Run only once sounds are loaded. Run maps the first word
 * of each command to the calls a game button would make and returns a one-line answer. The static
 * fields carry state between commands: "start" must come first, because it creates the UI root and
 * front end that Child and the join commands use, and it subscribes the counters that "state"
 * reports.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using Newtonsoft.Json;
using ObvoTia.Shared;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Multiplayer.Tests
{
    /// <summary>
    /// One game instance for the multiplayer tests: started as the example starts it, then driven by
    /// commands read from stdin, one a line, each making the calls of a button of the game; it answers
    /// each command with one line starting with "@@ " on stdout.
    ///   mono Multiplayer.Tests.exe FOLDER   (FOLDER/Data/SOFTDATA holds the instance's HOSTS.XML)
    /// </summary>
    public static class Peer
    {
        static GameObject ui;
        static FrontEnd frontEnd;
        static int trackChanges;
        static Vehicle frozen;
        static GameObject cannotConnect;
        static readonly ConcurrentDictionary<byte, bool> slotReady = new ConcurrentDictionary<byte, bool>();

        public static void Main(string[] args)
        {
            // Player data, cache and streaming assets all live under the instance's folder, so
            // several instances on one machine keep their files apart.
            Application.persistentDataPath = Path.Combine(args[0], "Player");
            Application.temporaryCachePath = Path.Combine(args[0], "Cache");
            Application.streamingAssetsPath = Path.Combine(args[0], "Data");
            // The collection is written by the stdin thread and read by the main loop, so lines
            // pass between the two threads without locks.
            var commands = new BlockingCollection<string>();
            // The thread is a background thread, so it does not keep the process alive. When stdin
            // ends, ReadLine returns null and a final "quit" is queued, so a closed pipe shuts the
            // instance down through the same command.
            new Thread(() => { string line; while ((line = Console.ReadLine()) != null) commands.Add(line); commands.Add("quit"); }) { IsBackground = true }.Start();

            ObvoTia.Example.Scene.Load();
            while (!Engine.hasQuit)
            {
                // The front end lets the player in once the sounds are loaded
                while (SoundPlayer.IsLoaded && commands.TryTake(out string command))
                {
                    string answer;
                    // Words are split on single spaces, so c[0] is the command and its arguments
                    // follow. A missing argument throws inside Run and comes back as an "err"
                    // answer.
                    try { answer = Run(command.Split(' ')); }
                    catch (Exception e) { answer = "err " + e.ToString().Replace("\n", " | "); }
                    // Newlines in errors were replaced above, so each answer is exactly one line
                    // and the reader can match one "@@ " line per command sent.
                    Console.WriteLine("@@ " + answer);
                }
                // Commands queued in this pass all run before this engine step. Their effects on
                // later frames only appear in answers to later commands.
                Engine.Run(1);
                // The button is released after every step, so "powerup" holds Jump for exactly one
                // step.
                Input.SetButton("Jump", false);
                // The stand-in's physics has no ground: the local car is frozen as it spawns, then driven by "drive" (as Game.Tests' Racing does)
                Driver me = Game.i ? Game.i.localPlayer : null;
                // Freeze is called only when the car differs from the last one frozen. Each new
                // car, for example after a restart, is frozen once, and the same car is not frozen
                // again every frame.
                if (me && me.hasCar && Racing.Car(me) != frozen) (frozen = Racing.Car(me)).Freeze();
            }
        }

        /// <summary>
        /// Most commands return "ok" as soon as their calls are made, not once the network or game
        /// has acted on them. "list", "launch" and "state" return data instead, and an unmatched
        /// command word gets "unknown".
        /// </summary>
        static string Run(string[] c)
        {
            // Every command reads Game.i first, so any command sent while there is no Game
            // instance answers "err".
            Driver local = Game.i.localPlayer;
            switch (c[0])
            {
                case "start":
                    // The UI the join coroutine shows and hides, kept under an inactive parent
                    ui = new GameObject("UI");
                    ui.SetActive(false);
                    frontEnd = Child("FrontEnd").AddComponent<FrontEnd>();
                    frontEnd.lobbyScript = Child("Lobby").AddComponent<Lobby>();
                    // Counts every track change event since "start"; "state" reports the total, so
                    // a test can check that a change reached this peer.
                    Game.party.OnTrackChange += file => trackChanges++;
                    // The ready state that the lobby's slots are given
                    Game.party.OnReadyStateChange += (driver, ready) => slotReady[driver.id] = ready;
                    // Any word after "start" turns on simulated authentication; plain "start"
                    // leaves it off.
                    Game.network.simulateAuth = c.Length > 1;
                    // Tracks of some chunks (a screenshot of noise), local ones and downloaded ones (a logged-in host's)
                    var screenshot = new Texture2D(80, 80);
                    // 80 × 80 gives the 6400 pixels. Random colours make the PNG hard to compress,
                    // so each saved track is large enough to span several chunks.
                    screenshot.SetPixels(Enumerable.Range(0, 6400).Select(o => new Color(UnityEngine.Random.value, UnityEngine.Random.value, UnityEngine.Random.value)).ToArray());
                    // Saves Track0 to Track3. The last argument is true only for i > 1, so Track2
                    // and Track3 are the downloaded ones and Track0 and Track1 are local.
                    for (int i = 0; i < 4; i++)
                        Disk.SaveTrack("Track" + i, TrackDecoder.SerializeTrack(screenshot.EncodeToPNG(), Track("Track" + i)), i > 1);
                    return "ok";
                case "host":
                    Game.network.HostLobby();
                    return "ok";
                case "join":
                    // The first GameObject handed to ConnectTo is kept as cannotConnect; "state"
                    // reports whether it has become active.
                    Game.i.StartCoroutine(DirectConnectPrompt.ConnectTo(c[1], cannotConnect = new GameObject(), new GameObject().AddComponent<TextMeshProUGUI>(), new GameObject(), frontEnd));
                    return "ok";
                case "joinfriend":
                    // The direct connect prompt in friend mode (logged in), the nickname typed and submitted once its Start has run
                    var holder = new GameObject("Prompt", typeof(RectTransform));
                    // The prompt is built inactive, so every field is assigned before activation
                    // runs its Awake and the following step runs its Start.
                    holder.SetActive(false);
                    var prompt = holder.AddComponent<DirectConnectPrompt>();
                    prompt.frontEnd = frontEnd;
                    prompt.rt = (RectTransform)holder.transform;
                    prompt.field = Blank<TMP_InputField>();
                    prompt.friendNameField = Blank<TMP_InputField>();
                    prompt.button = Blank<Button>();
                    prompt.friendConnectButton = Blank<Button>();
                    prompt.backButton = Blank<Button>();
                    prompt.friendOrIPButton = Blank<Button>();
                    prompt.connectingText = Blank<TextMeshProUGUI>();
                    prompt.connectingGraphic = new GameObject();
                    cannotConnect = prompt.couldNotConnectGraphic = Blank<TextMeshProUGUI>().gameObject;
                    prompt.ipContainer = Blank<RectTransform>().gameObject;
                    prompt.friendContainer = Blank<RectTransform>().gameObject;
                    holder.SetActive(true);
                    // One step lets Start run before the name is submitted.
                    Engine.Run(1);
                    // The name is rebuilt from all remaining words, so a nickname containing
                    // spaces is passed whole.
                    prompt.friendNameField.onSubmit.Invoke(string.Join(" ", c.Skip(1)));
                    return "ok";
                case "list":
                    Game.network.RefreshGames();
                    // Answers with the lobbies as JSON, so the test can read what this peer
                    // currently lists.
                    return JsonConvert.SerializeObject(Game.network.GetLobbies());
                case "joinlisted":
                    // Takes the first listed lobby; an empty list throws and the answer is "err".
                    var lobby = Game.network.GetLobbies()[0];
                    Game.i.StartCoroutine(DirectConnectPrompt.ConnectTo(string.Join(".", lobby.address), new GameObject(), new GameObject().AddComponent<TextMeshProUGUI>(), new GameObject(), frontEnd, lobby.id));
                    return "ok";
                case "horn":
                    local.MenuHorn();
                    return "ok";
                case "color":
                    // Only the first colour byte changes; for example "color 5" with colours {1,
                    // 2, 3} sends {5, 2, 3}.
                    Game.party.ChangeCar(local.id, local.sheetName, new[] { byte.Parse(c[1]) }.Concat(local.colors.Skip(1)).ToArray());
                    return "ok";
                case "circuit":
                    // A valid circuit from the editor's palette (Game.Tests' Editing), saved as the file browser saves it
                    Editing.Open();
                    Editing.BuildCircuit(ObvoTia.Example.Gameplay.ROAD);
                    Disk.SaveTrack("Circuit", TrackMaster.Serialize());
                    Game.i.QuitAndReturnToFrontEnd();
                    return "ok";
                case "track":
                    // Tracks named one after the other are set in the same frame
                    foreach (string name in c.Skip(1).DefaultIfEmpty())
                        Game.party.SetTrack(Disk.tracks.First(o => name != null ? o.file.Name == name : o.track.id != Game.network.downloadedMemoryTrack.track.id));
                    return "ok";
                case "drive":
                    // The local car goes on by that many track elements (Game.Tests' Racing)
                    Racing.Step(int.Parse(c[1]));
                    return "ok";
                case "resend":
                    // The argument is parsed as a ushort chunk index.
                    Game.network.SendMissingTrackDataChunkSignal(ushort.Parse(c[1]));
                    return "ok";
                case "launch":
                    // A party that is not ready to launch gets "not ready", and nothing is sent or
                    // launched.
                    if (!Game.party.IsReadyToLaunch()) return "not ready";
                    Game.network.SendLaunchSignal();
                    TrackMaster.LaunchFromMemory();
                    return "ok";
                case "startgame":
                    // The start button as the lobby's StartGame input presses it, on a lobby screen awake but not shown
                    var screen = new GameObject("Lobby", typeof(RectTransform));
                    screen.SetActive(false);
                    var lobbyScreen = screen.AddComponent<Lobby>();
                    // The component is disabled, so activation runs its Awake but Start and Update
                    // do not run.
                    lobbyScreen.enabled = false;
                    lobbyScreen.mapButton = Blank<Button>();
                    lobbyScreen.startButton = Blank<Button>();
                    lobbyScreen.visibilityButton = Blank<Button>();
                    lobbyScreen.addZombieButton = Blank<Button>();
                    lobbyScreen.previewImage = Blank<Image>();
                    screen.SetActive(true);
                    // Clicks the start button through its onClick event, the same path a UI press
                    // takes.
                    lobbyScreen.startButton.onClick.Invoke();
                    return "ok";
                case "lobby":
                    Game.network.SendBackToLobbySignal();
                    Game.i.QuitAndReturnToLobby();
                    return "ok";
                case "restart":
                    Game.network.SendLaunchSignal();
                    Game.i.RestartGame();
                    return "ok";
                case "powerup":
                    // The power-up is parsed by its enum member name. The Jump press below is
                    // released by Main after one step.
                    local.heldPowerUp = (PowerUp.EType)Enum.Parse(typeof(PowerUp.EType), c[1]);
                    Input.SetButton("Jump", true);
                    return "ok";
                case "visibility":
                    // Toggles broadcasting, so each "visibility" command flips the lobby between
                    // public and private.
                    if (Game.party.IsPublic) Game.network.DisableLobbyBroadcasting();
                    else Game.network.EnableLobbyBroadcasting();
                    return "ok";
                case "leave":
                    Game.party.LeaveParty();
                    return "ok";
                case "kick":
                    // Removes the player with the given id; GetPlayer's result is passed on
                    // unchecked.
                    Game.i.DestroyPlayer(Game.i.GetPlayer(byte.Parse(c[1])));
                    return "ok";
                case "slots":
                    // The argument is a signed change; for example "slots -1" lowers the maximum
                    // by one.
                    Game.party.maxPlayers += int.Parse(c[1]);
                    return "ok";
                case "type":
                    Input.SetInputString(c[1]);
                    return "ok";
                case "state":
                    // Each value is read at the moment of the call, so a test polls "state" until
                    // the expected values appear.
                    return JsonConvert.SerializeObject(new
                    {
                        identity = Game.network.GetIdentity().ToString(),
                        group = Game.party.IsInGroup,
                        inGame = Game.i.isInGame,
                        step = Game.race.raceStep.ToString(),
                        loggedIn = Game.network.isLoggedIn,
                        relayUp = Game.network.isRelayServerAvailable,
                        cannotConnect = cannotConnect != null && cannotConnect.activeSelf,
                        track = Game.network.downloadedMemoryTrack == null ? null : Convert.ToBase64String(SHA256.Create().ComputeHash(Game.network.downloadedMemoryTrack.contents)),
                        trackChanges,
                        players = Game.i.Players.Select(o => new
                        {
                            o.id, name = o.playerName, remote = o.IsRemote, relay = Game.network.IsUsingRelay(o), color = o.colors[0], horning = o.IsHorning(),
                            ready = Game.party.GetReadyState(o), slotReady = slotReady.TryGetValue(o.id, out bool shown) && shown, car = o.hasCar, finish = o.FinishTime?.TotalMilliseconds,
                            x = o.vehicleTransform.position.x, z = o.vehicleTransform.position.z, place = Game.race.GetPositionOf(o)
                        }),
                        splats = UnityEngine.Object.FindObjectsOfType<PowerUpOilSplat>().Length
                    });
                case "quit":
                    Application.Quit();
                    return "ok";
            }
            return "unknown";
        }

        /// <summary>
        /// Uses ui, so it works only after "start" has created it.
        /// </summary>
        static GameObject Child(string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(ui.transform);
            return child;
        }

        /// <summary>
        /// Each call makes its own object with a RectTransform. GetComponent finds that existing
        /// RectTransform when T is RectTransform, so a second one is not added.
        /// </summary>
        static T Blank<T>() where T : Component
        {
            var blank = new GameObject(typeof(T).Name, typeof(RectTransform));
            return blank.GetComponent<T>() ?? blank.AddComponent<T>();
        }

        /// <summary>
        /// Makes a valid 16 × 4 × 16 track: 1024 cells, each holding an empty element and an empty
        /// custom element. Each call gets a new Guid, so the four tracks saved by "start" have
        /// distinct ids.
        /// </summary>
        static SerializationReadyTrack Track(string name)
        {
            var track = new SerializationReadyTrack { trackInfo = new TrackInfo { trackName = name, author = "Peer", id = Guid.NewGuid(), validity = TrackInfo.EValidity.VALID } };
            for (int x = 0; x < 16; x++)
                for (int y = 0; y < 4; y++)
                    for (int z = 0; z < 16; z++)
                    {
                        track.trackElements.Add(new TrackElement(0, 0, x, y, z));
                        track.customTrackElements.Add(new CustomTrackElement(string.Empty, 0, x, y, z));
                    }
            return track;
        }
    }
}
