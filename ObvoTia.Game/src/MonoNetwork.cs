/*
 * Runs the game's multiplayer networking as a single Unity component. On Awake it registers one
 * controller per message type, resolves the API host, and starts the lobby-listing broadcast
 * client, the optional relay client and the periodic coroutines. A peer becomes MASTER through
 * HostLobby or CLIENT through JoinLobby. From then on, Send routes each message either through the
 * direct server/client entity or through the relay, and OnMessageReception hands incoming bytes to
 * the controller picked by the message's controller byte. Liveness is tracked with per-address
 * timestamps that every received packet refreshes, and tracks travel from master to clients in
 * 1024-byte chunks tagged with a payload ID, reassembled in trackBuilder. DisconnectExisting
 * resets this shared state and runs before every new host or join.
 */
using Broadcast.Shared;
using Broadcast.Client;
using Broadcast.Shared.Networking;
using DalnoVo.Networking;
using Networking;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;
using System.Xml;
using static ObvoTia.Shared.TrackInfo;
using UnityEngine;
using Networking.Controllers;

/// <summary>
/// Several members reach this component back through Game.network (traceNetworkCommunication,
/// downloadedMemoryTrack, forceOffline, Send), so the instance behind Game.network is the one whose
/// state these methods read and write.
/// </summary>
public class MonoNetwork : MonoBehaviour {
    public NetworkSettings networkSettings;
    /// <summary>
    /// Only LoadEndpointsFromXML writes these endpoints in this class, through the private setters.
    /// Awake resolves BROADCAST_ADDR and API_ADDR with DNS right after Disk.LoadEndpoints, so
    /// whatever values are in place at that moment are the ones used for the whole session.
    /// </summary>
    public string BROADCAST_ADDR { get; private set; } = "localhost";
    public string API_ADDR { get; private set; } = "localhost";
    public int API_PORT { get; private set; } = 4080;
    public string RELAY_ADDR { get; private set; } = "localhost";
    public int RELAY_PORT { get; private set; } = 4102;

    /// <summary>
    /// Awake sets API_RESOLVED_ADDR to the first IPv4 address that DNS returns for API_ADDR. It
    /// stays null when resolution fails or yields no IPv4 address.
    /// </summary>
    public string API_RESOLVED_ADDR { get; private set; }
    public string RELAY_RESOLVED_ADDR { get; private set; }

    /// <summary>
    /// Both flags derive from identity: IsMaster only for MASTER, IsExchanging for MASTER or
    /// CLIENT. DisconnectExisting puts identity back to NONE, which turns both off.
    /// </summary>
    public bool IsMaster => identity == EIdentity.MASTER;
    public bool IsExchanging => identity != EIdentity.NONE;
    /// <summary>
    /// DeclareIDCorrect sets this flag and DisconnectExisting clears it. While it is false, a
    /// client neither sends periodic alive signals (unless downloading a track) nor checks the
    /// master timeout in FixedUpdate.
    /// </summary>
    public bool HasReceivedServerSelfInfo { get; private set; }

    /// <summary>
    /// These checks rely on the order of the EModState values. A state below ADDITIONAL_CONTENT may
    /// only join vanilla lobbies, and a state above it may only join and host modded ones.
    /// </summary>
    public bool CanJoinModded => Disk.ModState >= Disk.EModState.ADDITIONAL_CONTENT;
    public bool CanHostModded => Disk.ModState >= Disk.EModState.ADDITIONAL_CONTENT;
    public bool CanJoinVanilla => Disk.ModState <= Disk.EModState.ADDITIONAL_CONTENT;
    /// <summary>
    /// A state of exactly ADDITIONAL_CONTENT may join both kinds of lobby and host modded lobbies, but
    /// not vanilla ones.
    /// </summary>
    public bool CanHostVanilla => Disk.ModState < Disk.EModState.ADDITIONAL_CONTENT;

    /// <summary>
    /// The same port is used to listen as a server, to connect as a client, and as the destination
    /// port of every reply the master sends in Send.
    /// </summary>
    public const int PORT = 4100;
    /// <summary>
    /// Tracks are cut into slices of this many bytes. For example, a 2500-byte track gives
    /// ceil(2500 / 1024) = 3 chunks of 1024, 1024 and 452 bytes.
    /// </summary>
    private const ushort TRACK_DATA_CHUNK_SIZE = 1024;
    /// <summary>
    /// SendTrackDataTo yields a frame whenever the chunk index is a multiple of this value, so
    /// after the first chunk about two chunks go out per frame.
    /// </summary>
    private const ushort TRACK_DATA_CHUNKS_AT_ONCE = 2;
    public int port => PORT;
    /// <summary>
    /// Filled once in Awake with one controller per message type. OnMessageReception looks up the
    /// receiving controller here, and each sender uses the matching entry to encode its payload.
    /// </summary>
    public Dictionary<EController, IController> controllers = new Dictionary<EController, IController>();

    // In-game
    public bool broadcastCurrentLobby { get; private set; } = true;
    /// <summary>
    /// Defers to the party's joinable state. Outside a group it logs a warning and reports no free
    /// spot.
    /// </summary>
    public bool hasFreeSpotsInLobby {
        get {
            if (Game.party.IsInGroup) return Game.party.IsJoinable;
            LowDebug.LogWarning("Party is not formed yet, yet someone asked me for the free spots!! Not normal.");
            return false;
        }
    }
    /// <summary>
    /// Returns null when not in a group, so callers must handle a null dictionary.
    /// </summary>
    public Dictionary<byte, bool> serializationFriendlyReadyStatus {
        get {
            if (Game.party.IsInGroup) return Game.party.GetReadyStates();
            return null;
        }
    }
    public bool isLoggedIn { get; private set; }
    public bool isContentServerAvailable { get; private set; }
    /// <summary>
    /// Awake leaves relayClient null when the relay cannot be found. A disposed client also counts
    /// as unavailable.
    /// </summary>
    public bool isRelayServerAvailable => relayClient != null && !relayClient.isDisposed;
    public System.Net.IPAddress masterAddress { get; private set; }
    /// <summary>
    /// Zero stands for "no broadcast lobby"; DisconnectExisting only asks the broadcast server to
    /// destroy a lobby when this is above zero.
    /// </summary>
    private uint broadcastLobbyId {
        get {
            if (broadcastLobby != null) return broadcastLobby.id;
            return 0;
        }
    }

    // DEBUG OPTIONS
    #region Debug Network
    [Header("Network debug (DISABLE ALL BEFORE SHIPPING)")]
    public bool forceOffline;
    public bool useGoogleAddrForPing;
    public bool simulateLostPackets;
    /// <summary>
    /// When set, GetLobbies returns randomly generated lobbies instead of asking the broadcast
    /// client; those fake lobbies are serialized with bf.
    /// </summary>
    public bool simulateBroadcastLobbies;
    /// <summary>
    /// When set, HasValidToken reports a valid token without contacting the content server, so
    /// isLoggedIn becomes true on the next check.
    /// </summary>
    public bool simulateAuth;
    public bool simulateBadDownloadSpeed;
    /// <summary>
    /// Read in JoinLobby: a join then goes through the relay whenever the relay is available and
    /// the game is not forced offline.
    /// </summary>
    public bool forceUseRelay;
    /// <summary>
    /// Read by CheckInternetConnection, which then sends a small ALIVE message with seven zero
    /// bytes over the relay every 21 loop iterations.
    /// </summary>
    public bool sendJunkOverRelay;
    public bool ludicrousRelayLogging;
    /// <summary>
    /// When set, Send and OnRelayMessageReception log each routed or relayed message.
    /// </summary>
    public bool traceNetworkCommunication;
    #endregion

    // Logic
    private Broadcast.Shared.Lobby broadcastLobby;
    /// <summary>
    /// NONE, MASTER or CLIENT. Send uses it to pick the route, and HostLobby, JoinLobby and
    /// DisconnectExisting are the only methods here that change it.
    /// </summary>
    private EIdentity identity;
    /// <summary>
    /// Holds the most recent incoming message, whether it was valid or not, and GetLastMessage
    /// exposes it.
    /// </summary>
    private NetworkMessage? lastMessage;
    /// <summary>
    /// Both views cast the same networkEntity, so each is only meaningful while identity matches.
    /// Using the wrong one throws an InvalidCastException.
    /// </summary>
    private Networking.Client client => (Networking.Client)networkEntity;
    private Networking.Server server => (Networking.Server)networkEntity;
    /// <summary>
    /// Stays null for a client that joined through the relay, because JoinLobby skips creating a
    /// connection in that case.
    /// </summary>
    private Networking.NetworkBase networkEntity;
    /// <summary>
    /// Maps each chunk index to its bytes, with null marking a slot not yet received. Once a
    /// payload is allocated, it holds exactly totalChunks slots numbered from 0.
    /// </summary>
    private Dictionary<ushort, byte[]> trackBuilder = new Dictionary<ushort, byte[]>();
    /// <summary>
    /// Created only inside Awake's broadcast branch. UpdateBroadcastLobby and
    /// GenerateFakeBroadcastLobbies serialize through it.
    /// </summary>
    private BinaryFormatter bf;
    private Coroutine broadcastUpdateCoroutine;
    /// <summary>
    /// Identifies the current track transfer. The master bumps it in DeclareNewPayload, and a
    /// client adopts any higher value it receives in AddToTrackBuilder.
    /// </summary>
    public uint payloadID { get; private set; }
    /// <summary>
    /// The track currently shared in the lobby. The master sends it in chunks, and launch and
    /// back-to-lobby signals read its track id.
    /// </summary>
    public Disk.TrackFile downloadedMemoryTrack;
    public ContentServerHTTPClient contentServerClient;

    private Broadcast.Client.Client broadcastClient;
    private RelayClient relayClient;

    public bool useBroadcast = true;

    public enum EIdentity {
        NONE,
        MASTER,
        CLIENT
    }

    [Serializable]
    public class BroadcastLobbyAdditionalInfo {
        public EEnvironmentType environment;
        public ELightSettingType lightSetting;
        public List<SerializableColor> playerColors = new List<SerializableColor>();
    }

    /// <summary>
    /// Filled once in Awake and returned as-is by GetIP; falls back to four zero bytes when no
    /// active Ethernet or Wi-Fi IPv4 address exists.
    /// </summary>
    private byte[] ipv4 = new byte[4];

    /// <summary>
    /// Threshold below which a car-state field counts as unchanged. Rotation is compared in
    /// radians, so 0.01 is about 0.57 degrees.
    /// </summary>
    public float floatNetworkPrecision = 0.01f;
    /// <summary>
    /// Per driver id, the state that delta encoding in GetCarStateMessage compares against.
    /// </summary>
    private Dictionary<byte, Networking.Controllers.CarState.Info> remoteCarStates = new Dictionary<byte, Networking.Controllers.CarState.Info>();
    /// <summary>
    /// Together with secondEveryFullState, decides in GetCarStateMessage whether a complete state
    /// or a delta goes out.
    /// </summary>
    private DateTime lastTimeWeSentTotalState = DateTime.Now;
    private float secondEveryFullState = 1;

    /// <summary>
    /// On a client in the menu, every third alive tick sends the full player info instead of a bare
    /// ALIVE.
    /// </summary>
    public byte sendPlayerInfoDuplicataEveryAliveSignal = 3;
    /// <summary>
    /// Last packet time per sender address. CleanUpClients and GetLastHeardOf read it, and
    /// OnMessageReception refreshes it on every packet.
    /// </summary>
    private Dictionary<System.Net.IPAddress, DateTime> lastHeardOf = new Dictionary<System.Net.IPAddress, DateTime>();

    /// <summary>
    /// Refreshed on each valid packet while not master. FixedUpdate and GetLastHeardOf compare it
    /// against the current time.
    /// </summary>
    private DateTime lastHeardOfMaster = DateTime.Now;
    /// <summary>
    /// Set for a client that talks to the master through the relay. It also keeps Update from
    /// disconnecting when no direct network entity exists.
    /// </summary>
    private bool isUsingRelay;

    /// <summary>
    /// Addresses that have reached this peer through the relay. Send on the master routes replies
    /// to these addresses through the relay instead of the direct server.
    /// </summary>
    private Dictionary<System.Net.IPAddress, bool> relayUsers = new Dictionary<System.Net.IPAddress, bool>();

    private void Awake() {
        // Endpoints are loaded first because the DNS lookups below read BROADCAST_ADDR and
        // API_ADDR.
        Disk.LoadEndpoints();

        // Dictionary.Add throws on a duplicate key, so each message type can be registered only
        // once.
        controllers.Add(EController.JOIN, new Networking.Controllers.Join());
        controllers.Add(EController.CAR_STATE, new Networking.Controllers.CarState());
        controllers.Add(EController.UPDATE_LOBBY, new Networking.Controllers.UpdateLobby());
        controllers.Add(EController.UPDATE_PLAYER, new Networking.Controllers.UpdatePlayer());
        controllers.Add(EController.CHAT_MESSAGE, new Networking.Controllers.ChatMessage());
        controllers.Add(EController.LEAVE, new Networking.Controllers.Leave());
        controllers.Add(EController.ALIVE, new Networking.Controllers.Alive());
        controllers.Add(EController.TRACK_DATA, new Networking.Controllers.TrackData());
        controllers.Add(EController.TRACK_RECEPTION_STATUS, new Networking.Controllers.TrackReceptionStatus());
        controllers.Add(EController.UPDATE_GAMESTATE, new Networking.Controllers.UpdateGameState());
        controllers.Add(EController.RACE_STATE, new Networking.Controllers.RaceState());
        controllers.Add(EController.POWERUP_ACTIVATION, new Networking.Controllers.PowerUpActivation());
        controllers.Add(EController.LOBBY_UPDATE_COPY_REQUEST, new Networking.Controllers.LobbyUpdateCopyRequest());

        // Broadcast only starts when enabled and not forced offline. A socket error during setup
        // turns useBroadcast off, which also keeps the lobby update coroutine from starting below.
        if (useBroadcast && !forceOffline) {
            // We may only use the broadcast feature if hostname resolution is possible!
            LowDebug.Log("Using broadcast version " + (byte)6);
            // Get all possible IPv4 of the broadcast server to avoid temporary issues
            try {
                System.Net.IPAddress[] broadcastIPAddresses = Dns.GetHostAddresses(BROADCAST_ADDR);
                broadcastClient = new Broadcast.Client.Client(BROADCAST_ADDR, "DalnoVo' ObvoTia", true);
                // The broadcast server's punch instructions arrive as an (address bytes, port)
                // tuple, handled by the master-side PunchUDP overload.
                broadcastClient.onPunchRequest += PunchUDP;
            }
            catch (SocketException e) {
                LowDebug.LogError("Broadcast error. Broadcast will be disabled: \n" + e);
                useBroadcast = false;
            }

            // bf is created even when the broadcast setup above failed, as long as this branch was
            // entered.
            bf = new BinaryFormatter();
        }

        // Ethernet is tried before Wi-Fi, and the first up interface of that type with an IPv4
        // address wins.
        ipv4 = GetLocalIPv4(NetworkInterfaceType.Ethernet) ?? GetLocalIPv4(NetworkInterfaceType.Wireless80211) ?? new byte[4];
        // The alive coroutine runs even when offline; it only sends once this peer is master,
        // downloading, or confirmed by the master.
        StartCoroutine(SendAliveSignalPeriodically());

        if (!forceOffline) {
            if (useBroadcast)
                broadcastUpdateCoroutine = StartCoroutine(UpdateBroadcastLobbyPeriodically());

            try {
                // Only IPv4 addresses are kept. No address at all, no IPv4 one, or a socket error
                // each switch the component to forced offline, which also stops the internet check
                // loop.
                IPAddress[] addresses = Dns.GetHostAddresses(API_ADDR);
    
                if (addresses.Length < 1) {
                    // No API address?????!!!!!
                    forceOffline = true;
                }
                else {
                    // We optionally get IPv4-only addresses since IPv6 support is iffy...
                    IEnumerable<IPAddress> ipv4AddressList = addresses.Where(o => o.AddressFamily == AddressFamily.InterNetwork);

                    if (ipv4AddressList.Count() < 1) {
                        // No API address?????!!!!!
                        forceOffline = true;
                    }
                    else {
                        // The first IPv4 entry becomes the resolved API address.
                        API_RESOLVED_ADDR = ipv4AddressList.ElementAt(0).ToString();
                        LowDebug.Log("Resolved API_ADDR to " + API_RESOLVED_ADDR);
                    }
                }
            }
            catch (SocketException e) {
                LowDebug.LogError(e);
                forceOffline = true;
            }

            // The content server client is created even if resolution failed above, because
            // HasValidToken dereferences it.
            contentServerClient = new ContentServerHTTPClient();
            // A missing relay only logs a warning and leaves relayClient null, so relay-dependent
            // paths check isRelayServerAvailable.
            try { relayClient = new RelayClient(OnRelayMessageReception); }
            catch (RelayClient.RelayNotFoundException e) { LowDebug.LogWarning(e.Message); }
            // The check loop runs as a thread-pool task rather than a coroutine and keeps running
            // until forceOffline is set.
            new Task(async () => {
                LowDebug.Log("Starting internet checks service");
                await CheckInternetConnection();
            }).Start();
        }

        // Sets up a UPnP helper for the game port; the instance is not kept.
        _ = new UPNPHelper(MonoNetwork.PORT);
    }

    private void Update() {
        // A network entity that stopped being active is dropped. The peer disconnects fully unless
        // it relies on the relay, where no direct entity is needed.
        if (networkEntity != null && !networkEntity.IsActive()) {
            // Network entity decayed            
            networkEntity = null;

            if (!isUsingRelay) {
                LowDebug.Log("Network entity is not active, disconnecting existing!");
                DisconnectExisting();
            }
        }

        // A partially received track is discarded as soon as this peer leaves the lobby exchange.
        if (!IsExchanging && trackBuilder.Count > 0) {
            // We're not even exchanging; might as well clear the trackbuilder!
            LowDebug.Log("Is not exchanging, clearing the track builder");
            trackBuilder.Clear();
        }
    }

    private void OnRelayMessageReception(NetworkMessage message) {
        // dictionary can be unloaded using DisconnectExisting
        if (!relayUsers.TryGetValue(message.sender, out bool res)) {
            // Only logs the first relayed packet from a sender; the entry is written below either
            // way.
            relayClient.Log.Invoke($"I think {message.sender} wants to use relay connection, so I'm putting them in the RELAYED clients list");
        }

        if (Game.network.traceNetworkCommunication) {
            LowDebug.Log($"Received message via relay! ({(EController)message.dequeued} of {message.data.Length} bytes)");
        }

        // Marks the sender as relayed so the master's Send replies through the relay, then handles
        // the message like any direct packet.
        relayUsers[message.sender] = true;
        OnMessageReception(message);
    }

    private async Task CheckInternetConnection() {
        // Counts loop iterations for the junk relay debug option.
        int packetCounter = 0;
        while (!Game.i.localPlayer) await Task.Delay(1000);
        // The loop first waits, one second at a time, until a local player exists, because
        // HasValidToken reads its token.
        while (!forceOffline) {
            try {
                // Network failures are logged and leave isLoggedIn at its previous value. A
                // cancellation is rethrown, which ends the loop.
                isLoggedIn = await HasValidToken();
            } catch (IOException e) {
                // No internet
                LowDebug.LogWarning("No internet (details below)\n" + e);
            }
            catch (SocketException e) {
                // No internet
                LowDebug.LogWarning("No internet (details below)\n" + e);
            }
            catch (TaskCanceledException e) {
                throw new TaskCanceledException(e.ToString());
            }
            catch (MessageBuildingException e) {
                LowDebug.LogWarning("Broadcast client encountered a minor, recoverable error: " + e.Message);
            }
            catch (Exception e) {
                LowDebug.LogError("ERROR while checking internet connection:\n" + e);
            }

            #region Debug Network
            if (sendJunkOverRelay) {
                try {
                    packetCounter++;
                    // The counter must pass 20, so junk goes out on the 21st iteration, about
                    // every 84 seconds with the 4-second delay.
                    if (packetCounter > 20) {
                        relayClient?.SendTo(new NetworkMessage() { controller = EController.ALIVE, data = new byte[7] }, new IPAddress(new byte[] { 1, 2, 3, 4 }));
                        Debug.Log("Sent junk to relay client");
                        packetCounter = 0;
                    }
                }
                catch (Exception e) {
                    LowDebug.LogError(e);
                }
    }
            #endregion

            // Token checks repeat every four seconds while online.
            await Task.Delay(4_000);
        }
    }

    /// <summary>
    /// Returns a freshness score in (0, 1]: 1 for local drivers, otherwise 1 / (seconds since last
    /// packet + 1). For example, 3 seconds of silence gives 0.25.
    /// </summary>
    public float GetLastHeardOf(Driver driver) {
        // if the driver is local, we'll never disconnect!
        float distance;
        if (!driver.IsRemote) distance = 0;
        else {
            if (driver.remoteAddress == null) {
                // A remote driver without an address is timed against the master's last packet.
                distance = (float)(DateTime.Now - lastHeardOfMaster).TotalSeconds;
            }
            else {
                // Expects an entry for the driver's address in lastHeardOf. OnMessageReception and
                // CleanUpClients are what create those entries.
                distance = (float)(DateTime.Now - lastHeardOf[driver.remoteAddress]).TotalSeconds;
            }
        }

        return 1.0f / (distance + 1);
    }

    IEnumerator UpdateBroadcastLobbyPeriodically() {
        while (true) {
            // Only a master of a public, joinable group keeps a listed lobby. It creates the lobby
            // once with the local IPv4, then refreshes it every half second.
            if (Game.party.IsInGroup && Game.party.IsJoinable && Game.party.IsPublic && IsMaster) {
                if (broadcastLobby != null) UpdateBroadcastLobby();
                else HostBroadcastLobby(GetIP());
            }
            yield return new WaitForSeconds(0.5f);
        }
    }

    /// <summary>
    /// Runs every second for the whole lifetime of the component and only sends while in the menu.
    /// </summary>
    IEnumerator SendAliveSignalPeriodically() {
        byte signalCounter = 0;

        while (true) {
            // Sends only while downloading a track, after the master confirmed this client, or as
            // master.
            if (Game.party.IsDownloadingTrack || HasReceivedServerSelfInfo || IsMaster) {
                try {
                    if (Game.i.isInMenu) {
                        if (IsMaster) {
                            SendAliveSignals();
                        }
                        else if(IsExchanging){
                            // The counter goes 1, 2, 3: two plain ALIVE messages, then a player
                            // info message on the third tick, then it resets to zero.
                            if (++signalCounter >= sendPlayerInfoDuplicataEveryAliveSignal) {
                                Game.party.SendPlayerInfoToMaster(Game.i.localPlayer);
                                signalCounter = 0;
                            }
                            else Send(new NetworkMessage() { controller = EController.ALIVE });
                        }
                    }
                }
                catch (Exception e) {
                    LowDebug.LogError("Error while trying to send a periodic alive signal:\n" + e);
                }
            }
            // The minimum of 2.8333333 and 1 is 1, so ticks are one second apart.
            yield return new WaitForSeconds(Mathf.Min(2.8333333f, 1));
        }
    }

    public void RefreshGames() {
        // Lobby lists are only requested while the token check has succeeded; the query keeps
        // official, public, same-version lobbies with free spots.
        if (isLoggedIn) {
            // Only do this request while we are connected to the lobby network
            broadcastClient.UpdateLobbyList(new Query("DalnoVo' ObvoTia") {
                gameVersion = Game.GetVersion(),
                officialOnly = true,
                publicOnly = true,
                strictVersion = true,
                freeSpotsOnly = true
            });
        }
    }

    public IReadOnlyList<Broadcast.Shared.Lobby> GetLobbies() {
        // With the debug flag set, a fresh random list is built on every call.
        if (simulateBroadcastLobbies) return GenerateFakeBroadcastLobbies();
        return broadcastClient.GetLobbyList();
    }

    private IReadOnlyList<Broadcast.Shared.Lobby> GenerateFakeBroadcastLobbies() {
        List<Broadcast.Shared.Lobby> lobbyList = new List<Broadcast.Shared.Lobby>();
        // The upper bound is drawn again on each iteration, so the number of fake lobbies varies
        // and is below 19.
        for (int i = 0; i < UnityEngine.Random.Range(2, 20); i++) {
            // Random.Range with ints excludes the maximum, giving 1 to 8 drivers, environments
            // 0–1, light settings 0–2 and map characters from 65 to 126.
            byte driverCount = (byte)UnityEngine.Random.Range(1, 9);
            using (var stream = new MemoryStream()) {
                bf.Serialize(stream, new BroadcastLobbyAdditionalInfo() {
                    environment = (EEnvironmentType)UnityEngine.Random.Range(0, 2),
                    lightSetting = (ELightSettingType)UnityEngine.Random.Range(0, 3),
                    playerColors = Enumerable.Range(0, driverCount).Select(o => new SerializableColor(Color.HSVToRGB(UnityEngine.Random.value, 1, 0.8f))).ToList()
                });

                // Each fake lobby carries the serialized additional info in rawData, the same
                // layout that UpdateBroadcastLobby produces.
                Broadcast.Shared.Lobby lobby = new Broadcast.Shared.Lobby() {
                    rawData = stream.ToArray(),
                    players = driverCount,
                    map = string.Join("", Enumerable.Range(0, UnityEngine.Random.Range(4, 16)).Select(o => Convert.ToChar(UnityEngine.Random.Range(65, 127))))
                };

                lobbyList.Add(lobby);
            }
        }

        return lobbyList.AsReadOnly();
    }

    private void FixedUpdate() {
        if (IsMaster) {
            // Runs every physics step while hosting, so timed-out drivers are dropped promptly.
            CleanUpClients();

            if (Game.i.isInGame) {
                // Send the car state to all the **LOCAL** players which are clients of this master!
                SendCarStates();
            }
        }
        else if (identity == EIdentity.CLIENT && HasReceivedServerSelfInfo) {
            // Check if master is dead
            double timeSinceLastHearOfMaster = (DateTime.Now - lastHeardOfMaster).TotalSeconds;
            // A client that has heard nothing from the master for more than 10 seconds leaves the
            // party and, if racing, returns to the front end.
            if (timeSinceLastHearOfMaster > TIMEOUT_BEFORE_DROPPING_DRIVER) {
                LowDebug.LogWarning("Dropping out of Master connection because we have not heard of them for " + timeSinceLastHearOfMaster + " seconds");
                Game.party.LeaveParty();
                if (Game.i.isInGame) {
                    Game.i.QuitAndReturnToFrontEnd();
                }
                return;
            }

            if (Game.i.isInGame) {
                // Send our car state to the master
                Driver local = Game.i.localPlayer;
                // Clients send only their own car state, with no address, so Send routes it to the
                // master.
                SendCarState(local);
            }
        }
    }

    private void UpdateBroadcastLobby() {
        // A lobby is only refreshed once the master has a track in memory, because the map name
        // and environment come from it.
        Disk.TrackFile memoryTrack = Game.network.downloadedMemoryTrack;
        if (memoryTrack == null) {
            LowDebug.Log("Not updating broadcast lobby because I have no downloaded memory track");
            return;
        }

        broadcastLobby.players = (uint)Game.i.Players.Count;
        broadcastLobby.maxPlayers = (uint)Game.party.maxPlayers;
        broadcastLobby.map = memoryTrack.track.trackName;
        // The title lists every player name joined by "|".
        broadcastLobby.title = string.Join("|", Game.i.Players.Select(o => o.playerName));

        BroadcastLobbyAdditionalInfo additionalInfo = new BroadcastLobbyAdditionalInfo();
        additionalInfo.lightSetting = memoryTrack.track.lightSetting;
        additionalInfo.environment = memoryTrack.track.environment;
        // Each player's colour is the car colour picked by their first colour index, so the list
        // follows the order of Game.i.Players.
        additionalInfo.playerColors = Game.i.Players.Select(o => SerializableColor.From(new Color[] { Game.CAR_COLORS[o.colors[0]] })[0]).ToList();

        using (var stream = new MemoryStream()) {
            bf.Serialize(stream, additionalInfo);
            broadcastLobby.rawData = stream.ToArray();
        }

        try {
            broadcastClient.UpdateLobby(broadcastLobby);
        }
        catch (SocketException) {
            // A socket error stops broadcasting for this lobby; a message building error only logs
            // a warning and keeps it.
            broadcastCurrentLobby = false;
        }
        catch (MessageBuildingException e) {
            LowDebug.LogWarning("Error while building a Broadcast message:\n" + e);
        }
    }

    private void HostBroadcastLobby(byte[] addr = null) {
        // Without a given address, the lobby advertises four zero bytes.
        if (addr == null) addr = new byte[4];

        broadcastLobby = new Broadcast.Shared.Lobby();
        broadcastLobby.address = addr;
        broadcastLobby.title = Game.i.localPlayer.playerName;
        // The lobby is created with eight seats, and UpdateBroadcastLobby later overwrites this
        // with the party's maxPlayers.
        broadcastLobby.maxPlayers = 8;
        broadcastLobby.isPrivate = false;
        broadcastLobby.gameVersion = Game.GetVersion();
        broadcastLobby.game = "DalnoVo' ObvoTia";
        broadcastLobby.port = Convert.ToUInt16(port);
        broadcastLobby.mods = Disk.GetLoadedTransformativeMods().ToArray();

        try {
            // The id returned by the broadcast server is what DestroyLobby and broadcastLobbyId
            // later use.
            uint id = broadcastClient.CreateLobby(broadcastLobby);

            broadcastLobby.id = id;
            broadcastLobby.transportProtocol = Broadcast.Shared.ETransportProtocol.TCP;
        }
        catch (NullReferenceException) {
            broadcastLobby = null;
            broadcastCurrentLobby = false;
        }
    }

    public void DisableLobbyBroadcasting() {
        // Removes the listed lobby right away. EnableLobbyBroadcasting only sets the flag back and
        // does not recreate the lobby.
        broadcastCurrentLobby = false;
        if (broadcastLobby != null) {
            broadcastClient.DestroyLobby(broadcastLobbyId);
            broadcastLobby = null;
        }
    }

    public void EnableLobbyBroadcasting() {
        broadcastCurrentLobby = true;
    }

    /// <summary>
    /// Seconds of silence after which the master drops a remote driver and a client leaves its
    /// master.
    /// </summary>
    public const byte TIMEOUT_BEFORE_DROPPING_DRIVER = 10;
    private void CleanUpClients() {
        Driver[] remotePlayers = Game.i.Players.FindAll(o => o.IsRemote).ToArray();

        foreach (var driver in remotePlayers) {
            // A remote driver seen for the first time gets the current time, so it has the full
            // timeout before being dropped.
            if (driver.remoteAddress != null && !lastHeardOf.ContainsKey(driver.remoteAddress)) {
                lastHeardOf[driver.remoteAddress] = DateTime.Now;
            }

            // Drivers with an address heard from within 10 seconds are kept. Drivers without an
            // address are destroyed on the first pass.
            if ((driver.remoteAddress != null) && (DateTime.Now - lastHeardOf[driver.remoteAddress]).TotalSeconds <= TIMEOUT_BEFORE_DROPPING_DRIVER)
                continue;

            Game.i.DestroyPlayer(driver);
            LowDebug.LogWarning($"Dropped & destroyed player {driver.id} of identity {driver.remoteAddress} : Timed out (Did not heard of that player for " + (driver.remoteAddress == null ? "NULL???" : (DateTime.Now - lastHeardOf[driver.remoteAddress]).TotalSeconds.ToString()) + " seconds");

            // Removing the entry means a later driver with the same address starts with a fresh
            // timestamp.
            if (driver.remoteAddress != null)
                lastHeardOf.Remove(driver.remoteAddress);
        }
    }

    private void SendCarState(Driver car) {
        // Sent without an address, so this only reaches a peer when this side is a client.
        Send(GetCarStateMessage(car));
    }

    /// <summary>
    /// Builds a CAR_STATE message that is either the complete state or a delta where each field
    /// that moved less than floatNetworkPrecision is null.
    /// </summary>
    private NetworkMessage GetCarStateMessage(Driver drv) {
        // Each driver is remote player
        // Compute a network car state from driver
        CarState.Info carState = new CarState.Info(drv.id) {
            position = drv.vehicleTransform.position,
            rotation = drv.vehicleTransform.rotation,
            velocity = drv.GetVelocity(),
            angularVelocity = drv.GetAngularVelocity(),
            isHorning = drv.IsHorning(),
            finishTime = drv.FinishTime
        };

        // The reference state is written only when no entry exists for this driver id.
        if (!remoteCarStates.ContainsKey(drv.id)) {
            remoteCarStates[drv.id] = carState;
        }
        CarState.Info lastState = remoteCarStates[drv.id];

        CarState.Info sendState;
        // When more than secondEveryFullState (1 s) has passed since lastTimeWeSentTotalState, the
        // complete state is sent; otherwise the timestamp is reset and a delta is built.
        if ((DateTime.Now - lastTimeWeSentTotalState).TotalSeconds > secondEveryFullState) {
            sendState = carState;
        }
        else {
            lastTimeWeSentTotalState = DateTime.Now;
            // Finish time is always sent. Horn state is only sent when it differs from the
            // reference.
            sendState = new CarState.Info(drv.id) {
                position = Vector3.Distance(carState.position.Value, lastState.position.Value) < floatNetworkPrecision ? null : carState.position,
                rotation = Quaternion.Angle(carState.rotation.Value, lastState.rotation.Value) * Mathf.Deg2Rad < floatNetworkPrecision ? null : carState.rotation,
                velocity = Vector3.Distance(carState.velocity.Value, lastState.velocity.Value) < floatNetworkPrecision ? null : carState.velocity,
                angularVelocity = Vector3.Distance(carState.angularVelocity.Value, lastState.angularVelocity.Value) < floatNetworkPrecision ? null : carState.angularVelocity,
                isHorning = carState.isHorning == lastState.isHorning ? null : carState.isHorning,
                finishTime = carState.finishTime
            };
        }

        return new NetworkMessage() {
            controller = EController.CAR_STATE,
            data = controllers[EController.CAR_STATE].Encode(sendState)
        };
    }

    private void SendCarStates() {
        // Every player with a car, remote or local, is sent to every other remote player. With
        // three remote players and one local car-holder, that makes 3 × 3 messages per physics
        // step.
        foreach (var remote in Game.i.Players) {
            // Each driver is remote player

            foreach (var local in Game.i.Players) {
                // Send to remote each local driver's **car** state!
                if (remote.IsRemote && local.hasCar && local.id != remote.id) {
                    Send(GetCarStateMessage(local), remote.remoteAddress);
                }
            }
        }
    }

    public void SendRacePositions(IEnumerable<Driver> positions) {
        // Serializable
        Dictionary<byte, TimeSpan?> finishTimes = new Dictionary<byte, TimeSpan?>();
        // Finish times are keyed by driver id, and the order of positions is kept separately as a
        // list of ids.
        foreach (var position in positions) {
            finishTimes[position.id] = position.FinishTime;
        }


        // The log numbers entries by their order in the dictionary, not by race position.
        LowDebug.Log("Sending race positions to every remote player! \nFinish times:\n" + string.Join("\n", finishTimes.Select((o, i) => i + " => " + o)));

        // Every remote player gets the same positions, finish times and current race step.
        foreach (Driver to in Game.i.Players.FindAll(o => o.IsRemote)) {
            // Send to every remote players the list of race positions (driver IDs) and their current finish time!
            Send(new NetworkMessage() {
                controller = EController.RACE_STATE,
                data = controllers[EController.RACE_STATE].Encode(new Networking.Controllers.RaceState.Info() {
                    positions = positions.Select(o => o.id).ToList(),
                    finishTimes = finishTimes,
                    raceStep = Game.race.raceStep
                }),
            }, address: to.remoteAddress);
        }
    }

    private void SendAliveSignals() {
        // Server asking clients if they are still there...
        foreach (Driver player in Game.i.Players.Where(o => o.IsRemote)) {
            // Pings every remote player; their replies refresh lastHeardOf on the master.
            Send(new NetworkMessage() {
                controller = EController.ALIVE
            }, address: player.remoteAddress);
        }
    }

    public void HostLobby() {
        // Any previous session is torn down before hosting, including remote, ghost and zombie
        // drivers.
        DisconnectExisting();
        Game.i.DestroyZombieDrivers();
        Game.i.DestroyGhostPlayers();


        #region NETWORK INIT

        // The server listens on PORT and passes every received packet to OnMessageReception.
        networkEntity = new Networking.Server(port, OnMessageReception);

        // cheats
        Game.i.ReloadCheats();

        identity = EIdentity.MASTER;
        LowDebug.Log("Hosting");

        byte[] ip = GetIP();

        // A lobby is only listed when the token check has succeeded.
        broadcastCurrentLobby = isLoggedIn;
        Game.party.EnterParty();
    
        if (broadcastCurrentLobby) {
            try {
                // Holding L while hosting advertises this machine's local IPv4; otherwise the
                // lobby gets a zero address.
                HostBroadcastLobby(Input.GetKey(KeyCode.L) ? ip : null);
            }
            catch (SocketException e) {
                broadcastCurrentLobby = false;
                LowDebug.LogWarning("Broadcast server threw a socket exception at me! Disabling broadcast for this lobby.\n" + e); 
            }
        }

        #endregion
    }

    public void FindBroadcastLobbyByPlayerName(string nickname) {
        // Same query as RefreshGames, narrowed to lobbies whose title matches the nickname, and
        // sent without the login check.
        broadcastClient.UpdateLobbyList(new Query("DalnoVo' ObvoTia") {
            gameVersion = Game.GetVersion(),
            officialOnly = true,
            publicOnly = true,
            strictVersion = true,
            freeSpotsOnly = true,
            title = nickname
        });
    }

    public void DisconnectExisting(bool clearRelayState = true) {
        // Resets the payload and shared track so a new session starts with no transfer in
        // progress.
        payloadID = 0;
        downloadedMemoryTrack = null;

        identity = EIdentity.NONE;
        HasReceivedServerSelfInfo = false;

        Game.i.DestroyRemotePlayers();
        Game.i.DestroyGhostPlayers();
        Game.i.DestroyZombieDrivers();

        // The listed lobby is only destroyed while logged in and when it exists.
        if (broadcastLobbyId > 0 && isLoggedIn) {
            // Destroy our lobby (if it exists) from the master server
            broadcastClient.DestroyLobby(broadcastLobbyId);
            broadcastLobby = null;
        }

        // Destroys the direct entity but keeps the reference; Update clears it once it reports
        // inactive.
        networkEntity?.Destroy();

        // Passing false keeps the relay choice and relay users, which JoinLobby uses to rejoin
        // through the relay.
        if (clearRelayState) {
            isUsingRelay = false;
            relayUsers.Clear();
        }

        // Cleared last, so a relayed Send after this point has no master to target.
        masterAddress = null;
    }

    public void SetUseRelay(bool useRelay = true) {
        LowDebug.Log($"Set USE RELAY to {(useRelay ? "TRUE" : "FALSE")}");
        // Only sets the flag. It takes effect on the next Send and the next punch attempt.
        isUsingRelay = useRelay;
    }

    public void JoinLobby(string addr, uint? broadcastLobbyId = default, bool clearRelayState = true) {
        // Leaves any previous session first; clearRelayState decides whether a relay choice made
        // before this call survives.
        DisconnectExisting(clearRelayState);

        Game.i.ReloadCheats();

        identity = EIdentity.CLIENT;

        // With the debug flag, the relay is used whenever it is available and the game is not
        // offline.
        if (forceUseRelay) {
            isUsingRelay = !Game.network.forceOffline && Game.network.isRelayServerAvailable;
        }

        #region NETWORK INIT

        try {
            // The address must be a literal IP; a hostname fails parsing and is rethrown as a
            // generic Exception.
            masterAddress = System.Net.IPAddress.Parse(addr);
        }
        catch (FormatException) {
            string error = "Invalid address supplied for master address: " + addr;
            LowDebug.LogWarning(error);
            throw new Exception(error);
        }

        // Through the relay no direct connection is made, and messages go through relayClient in
        // Send.
        if (isUsingRelay) {
            // nothing more to do!
            LowDebug.Log("Is using relay, will not try to punch or do this kind of stuff");
        }
        else {
            // we're already joining...
            networkEntity = Networking.Client.ConnectTo(addr, port, OnMessageReception);

            // A failed connection returns before the JOIN message, leaving identity as CLIENT with
            // no entity.
            if (networkEntity == null) return;

            // Joining a listed lobby also asks the broadcast server to make the master punch
            // toward us, and punches from our side.
            if (broadcastLobbyId != null) {
                LowDebug.Log("Asked to join a lobby with a broadcast ID ({0}), therefore PUNCHING!".Format(broadcastLobbyId));
                broadcastClient.PunchLobby(broadcastLobbyId.Value);
                PunchUDP();
            }
        }

        #endregion
        Driver local = Game.i.localPlayer;

        // JOIN carries colours, name, sheet name, loaded transformative mods and horn, all read
        // from the local player.
        NetworkMessage data = new NetworkMessage() {
            controller = EController.JOIN,
            data = ((Networking.Controllers.Join)controllers[EController.JOIN]).Encode(new Networking.Controllers.Join.Info(local.colors, local.playerName, local.sheetName, Disk.GetLoadedTransformativeMods().ToArray(), local.horn))
        };

        // Sent with no address, so it goes to the master directly or through the relay.
        Send(data);
    }

    private void OnMessageReception(NetworkMessage data) {
        lastMessage = data;

        // Every packet, including garbage, counts as a sign of life from its sender.
        lastHeardOf[data.sender] = DateTime.Now;

        // Controller bytes at or above the number of EController values are dropped here, because
        // alive and punch packets share this byte.
        if (data.dequeued >= Enum.GetValues(typeof(EController)).Length) {
            // Msg include several bytes for alive/punch that are invalid values
            LowDebug.Log("Received garbage data (??) ignoring " + (data.data.Length + 1) + " bytes with controller " + data.dequeued + " (probably punch?)");
            return;
        }

        // Dequeued is used to send punch requests, too
        data.controller = (EController)data.dequeued;

        EController dataController = data.controller;
        // Any valid packet refreshes the master timer while not master.
        if (!IsMaster) lastHeardOfMaster = DateTime.Now;

        // A controller value missing from the dictionary is logged and dropped instead of
        // throwing.
        if (!controllers.ContainsKey(dataController)) {
            LowDebug.LogError("UNREGISTERED CONTROLLER " + dataController + "! Please check the controller declarations of MonoNet");
            return;
        }

        // The controller decodes the payload and receives the sender address, which it can use to
        // reply.
        controllers[dataController].Decode(data.data, data.sender);
    }


    public void DeclareIDCorrect() {
        // Only the first call enters the party; later calls do nothing until DisconnectExisting
        // clears the flag.
        if (HasReceivedServerSelfInfo) return;

        HasReceivedServerSelfInfo = true;
        Game.party.EnterParty();
    }

    public void SendLaunchSignal() {
        // The listed lobby is removed at launch so it no longer shows in lobby lists. A socket
        // error is ignored.
        if (isLoggedIn && broadcastCurrentLobby) {
            LowDebug.Log("Destroying broadcast lobby because the game is launching...");
            try {
                broadcastClient.DestroyLobby(broadcastLobbyId);
                broadcastLobby = null;
            }
            catch (SocketException) {
                LowDebug.LogWarning("Broadcast error when trying to destroy the lobby ID. Ignoring.");
            }
        }

        LowDebug.Log("Sending launch signal to everyone...");
        foreach (Driver player in Game.i.Players.Where(o => o.IsRemote))
        {
            LowDebug.Log("Sending launch signal to " + player.remoteAddress + "...");
            // Each remote player is told to move to the garage with the current track id, so
            // downloadedMemoryTrack must be set.
            Send(new NetworkMessage() {
                controller = EController.UPDATE_GAMESTATE,
                data = controllers[EController.UPDATE_GAMESTATE].Encode(new UpdateGameState.Info(Game.EGameState.PRE_RACE_IN_GARAGE, downloadedMemoryTrack.track.id))
            }, address: player.remoteAddress);
        }
        LowDebug.Log("Done sending launch signal!");
    }

    public void SendBackToLobbySignal() {
        foreach (Driver player in Game.i.Players.Where(o => o.IsRemote))
        {
            // Sends the menu state with the current track id, which requires downloadedMemoryTrack
            // to be set.
            Send(new NetworkMessage() {
                controller = EController.UPDATE_GAMESTATE,
                data = controllers[EController.UPDATE_GAMESTATE].Encode(new UpdateGameState.Info(Game.EGameState.MENU, downloadedMemoryTrack.track.id))
            }, address: player.remoteAddress);
        }
    }

    public void SendPowerUpTrigger(PowerUp.EType powerUp, byte driverID) {
        // The master fans the activation out to every remote player; a client sends it once to the
        // master.
        if (IsMaster) {
            foreach (Driver player in Game.i.Players.FindAll(o => o.IsRemote))
            {
                Game.network.Send(new NetworkMessage() {
                    controller = EController.POWERUP_ACTIVATION,
                    data = controllers[EController.POWERUP_ACTIVATION].Encode(new PowerUpActivation.Info(driverID) { powerUpType = powerUp })
                }, address: player.remoteAddress);
            }
        }
        else {
            Game.network.Send(new NetworkMessage() {
                controller = EController.POWERUP_ACTIVATION,
                data = controllers[EController.POWERUP_ACTIVATION].Encode(new PowerUpActivation.Info(driverID) { powerUpType = powerUp })
            });
        }
    }

    public EIdentity GetIdentity() {
        return identity;
    }

    public NetworkMessage? GetLastMessage() {
        return lastMessage;
    }

    /// <summary>
    /// The master answers per driver from relayUsers. Clients and local drivers share the single
    /// isUsingRelay flag.
    /// </summary>
    public bool IsUsingRelay(Driver driver) {
        if (driver.IsRemote) {
            if (IsMaster) {
                return relayUsers.TryGetValue(driver.remoteAddress, out bool relayed) && relayed;
            }
            else {
                // Client can either be LAN or not
                return isUsingRelay;
            }
        }
        else {
            // Master or local clients can be either LAN or not
            return isUsingRelay;
        }
    }

    public void SendMenuHorn(byte id) {
        // Same fan-out as SendPowerUpTrigger, carrying the horn id in a CHAT_MESSAGE.
        if (IsMaster) {
            foreach (Driver player in Game.i.Players.FindAll(o => o.IsRemote))
            {
                Game.network.Send(new NetworkMessage() {
                    controller = EController.CHAT_MESSAGE,
                    data = controllers[EController.CHAT_MESSAGE].Encode(new Networking.Controllers.ChatMessage.Info(id))
                }, address: player.remoteAddress);
            }
        }
        else {
            Game.network.Send(new NetworkMessage() {
                controller = EController.CHAT_MESSAGE,
                data = controllers[EController.CHAT_MESSAGE].Encode(new Networking.Controllers.ChatMessage.Info(id))
            });
        }
    }

    public void Send(NetworkMessage message, System.Net.IPAddress address = null) {
        // With no session, messages are silently dropped.
        if (identity == EIdentity.NONE) return;

        if (identity == EIdentity.CLIENT) {
            try {
                if (isUsingRelay) {
                    // A relayed client without a master address tears the session down.
                    if (masterAddress == null) {
                        Game.i.DestroyRemotePlayers();
                        DisconnectExisting();
                        LowDebug.LogWarning("Tried to relay a packet but we do NOT know the master address!");
                    }

                    if (Game.network.traceNetworkCommunication) {
                        LowDebug.Log($"Sending a message {message.controller} via RELAY to {masterAddress} (i am client)");
                    }

                    relayClient.SendTo(message, masterAddress);
                }
                else {
                    if (Game.network.traceNetworkCommunication) {
                        LowDebug.Log($"Sending {message.controller} to {masterAddress} (i am client)");
                    }

                    // A direct client always sends to the master it connected to, ignoring
                    // address.
                    client.Send(message);
                }
            }
            catch (NullReferenceException) {
                // jooost in case the connection decays throughout...
                Game.i.DestroyRemotePlayers();
                DisconnectExisting();
            }
        }
        else if (identity == EIdentity.MASTER) {
            // The master has no default destination, so every master send needs an address.
            if (address == null) throw new Exception("NO ADDRESS GIVEN FOR SERVER REPLY!");

            // Addresses that have sent us relayed traffic get their replies through the relay.
            if (relayUsers.TryGetValue(address, out bool isUsedByRelay) && isUsedByRelay) {
                // simply send via relay
                if (Game.network.traceNetworkCommunication) {
                    LowDebug.Log($"Sending a message {message.controller} via RELAY to {address} (i am master)");
                }
                relayClient.SendTo(message, address);
            }
            else {
                // Replies go to the sender's address at PORT, not to the port the packet came
                // from.
                server.Reply(message, new IPEndPoint(address, port));
            }
        }
    }

    // IP FETCHING
    private byte[] GetLocalIPv4(NetworkInterfaceType _type) {
        // Returns the first IPv4 address of the first up interface of the given type, or null.
        foreach (NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces()) {
            if (item.NetworkInterfaceType == _type && item.OperationalStatus == OperationalStatus.Up) {
                foreach (UnicastIPAddressInformation ip in item.GetIPProperties().UnicastAddresses) {
                    if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork) {
                        // The dotted address string is split into four bytes.
                        return ip.Address.ToString().Split('.').Select(o => Convert.ToByte(o)).ToArray();
                    }
                }
            }
        }
        return null;
    }

    public byte[] GetIP() {
        return ipv4;
    }

    async Task<bool> HasValidToken() {
        // The simulation flag bypasses the content server entirely.
        if (simulateAuth) return true;

        // security stuff
        string stid = "???";
        // The Steam id is sent only when Steam is enabled and initialized; otherwise the
        // placeholder string is used.
        if (!Game.i.disableSteam && SteamManager.Initialized) {
            stid = Steamworks.SteamUser.GetSteamID().ToString();
        }
        Driver player = Game.i.localPlayer;

        try {
            ContentServerHTTPClient.TokenCheckResult ok = await contentServerClient.CheckTokenAsync(player.token, stid);

            // Server reachability is recorded before the token is examined, so it updates even for
            // an empty token.
            isContentServerAvailable = ok.isCSReachable;

            // An empty token always reports not logged in, whatever the server answered.
            if (string.IsNullOrEmpty(player.token)) {
                // no token set is basically negative feedback
                return false;
            }
            if (!ok.isTokenOk) {
                LowDebug.LogWarning("Token check resulted in: " + ok.errorMessage);
            } else {
                // let's also get our name up to date!
                if (player.playerName != ok.newName) {
                    LowDebug.Log("Updated player name with new name [" + ok.newName + "] obtained from Tollbrook");
                    player.playerName = ok.newName;
                    Disk.WriteLocalDriver();
                }
            }

            return ok.isTokenOk;
        }
        catch (TaskCanceledException e) {
            // Cancellation is rethrown so CheckInternetConnection can end its loop.
            throw new TaskCanceledException(e.ToString());
        }
        catch (Exception e) {
            LowDebug.Log(e);
        }

        // Any other failure is logged and then surfaces as a plain Exception, which
        // CheckInternetConnection logs; isLoggedIn keeps its previous value.
        throw new Exception();
    }

    public void DeclareNewPayload() {
        // Only the master changes the payload id. Clients drop chunks tagged with a lower id in
        // AddToTrackBuilder.
        if (!IsMaster) return;

        // just increment the payload ID so that all ongoing downloads stop
        payloadID++;
    }

    public void SendMemoryTrackDataTo(System.Net.IPAddress address) {
        if (!IsMaster) return;

        // The coroutine captures the current payload id, so its chunks keep that id even if a new
        // payload is declared meanwhile.
        StartCoroutine(SendTrackDataTo(address, Game.network.downloadedMemoryTrack, payloadID));
    }

    public void SendAllMissingTrackDataChunksSignal() {
        // Only clients ask for missing chunks.
        if (IsMaster) return;

        StartCoroutine(SendMissingSignalForEachIncompleteChunk());
    }

    public void SendMissingTrackDataChunkSignal(ushort chunkID) {
        if (IsMaster) return;

        LowDebug.LogWarning("Declaring missing chunk " + chunkID + " to master so I can get a new copy.");
        // Asks the master to resend one chunk of the current payload; ReSendMemoryTrackDataChunkTo
        // handles it.
        Send(new NetworkMessage() {
            controller = EController.TRACK_RECEPTION_STATUS,
            data = Game.network.controllers[EController.TRACK_RECEPTION_STATUS].Encode(new Networking.Controllers.TrackReceptionStatus.Info() {
                chunkID = chunkID,
                payloadID = payloadID,
                askingForResend = true
            })
        });
    }

    IEnumerator SendMissingSignalForEachIncompleteChunk() {
        // The missing slots are the null values in the builder.
        var incompleteChunkIDs = trackBuilder.Where(o => o.Value == null);
        int count = incompleteChunkIDs.Count();
        LowDebug.LogWarning("Asking for " + count + " missing/unreceived chunks to master (track builder is expecting " + trackBuilder.Count + " chunks) ");
        // ToArray takes a snapshot, so chunks that arrive during the yields do not break the
        // enumeration.
        foreach (var chunk in incompleteChunkIDs.ToArray()) {
            Send(new NetworkMessage() {
                controller = EController.TRACK_RECEPTION_STATUS,
                data = Game.network.controllers[EController.TRACK_RECEPTION_STATUS].Encode(new Networking.Controllers.TrackReceptionStatus.Info() {
                    chunkID = chunk.Key,
                    payloadID = payloadID,
                    askingForResend = true
                })
            });
            // One request goes out per frame.
            yield return null;
        }
    }

    // Track data chunk management
    public void AddToTrackBuilder(byte[] content, ushort chunkID, ushort totalChunks, uint receivedPayloadID) {
        // Null content or an index outside the announced track size is dropped, since a null slot
        // means missing.
        if (content == null || chunkID >= totalChunks) {
            LowDebug.LogWarning($"Discarded track data chunk {chunkID} of payload ID {receivedPayloadID}: it does not fit in a track of {totalChunks} chunks.");
            return;
        }
        // A chunk of an older payload is dropped, so a transfer still going when a new track was
        // declared cannot overwrite the new track's slots.
        if (receivedPayloadID < payloadID) {
            return;
        }
        // Sometimes, a fresh new lobby will fuck up the old download and complete it into a weird memory buffer and track (which doesnt exist!)
        // by clearing it and re-allocate it, we make sure any obsolete download will be destroyed here!
        if (receivedPayloadID > payloadID) {
            // Clear the track builder so we allocate a new payload
            trackBuilder.Clear();
            // A higher payload id allocates totalChunks empty slots, numbered from 0 upward, and
            // adopts that id.
            trackBuilder = new Dictionary<ushort, byte[]>(totalChunks);
            for (ushort i = 0; i < totalChunks; i++) {
                trackBuilder[i] = null;
            }
            downloadedMemoryTrack = null;
            LowDebug.LogWarning($"Cleared the track builder {trackBuilder.GetHashCode()} & memtrack because received payload ID {receivedPayloadID} while expecting {payloadID}. I'm now waiting for {totalChunks} total chunks.");
            payloadID = receivedPayloadID;
        }

        // If the slot is missing for the current payload, for example after Update emptied the
        // builder, the builder is rebuilt for totalChunks and earlier chunks are lost.
        if (!trackBuilder.ContainsKey(chunkID)) {
            LowDebug.LogWarning($"Track builder {trackBuilder.GetHashCode()}, of size {trackBuilder.Count}, does not contain a chunk ID {chunkID}");
            trackBuilder.Clear();
            trackBuilder = new Dictionary<ushort, byte[]>(totalChunks);
            for (ushort i = 0; i < totalChunks; i++) {
                trackBuilder[i] = null;
            }
            downloadedMemoryTrack = null;
            LowDebug.LogWarning($"Cleared the track builder & memtrack because I couldn't find the chunk ID {chunkID} in the builder dictionnary... not good!");
        }

        trackBuilder[chunkID] = content;

        // Every stored chunk triggers a completion check.
        CheckTrackBuilderCompletion();
    }

    void CheckTrackBuilderCompletion() {
        int remainingChunks = GetTrackBuilderStatus();

        // An empty builder has zero missing slots, so the count check keeps it from being treated
        // as a finished download.
        if (trackBuilder.Count > 0 && remainingChunks == 0) {
            LowDebug.Log("Track download complete! Assembling memory track...");
            List<byte> assembledTrack = new List<byte>();

            // Chunks are joined in the dictionary's enumeration order; the slots were inserted in
            // ascending index order when allocated.
            foreach (byte[] dataChunk in trackBuilder.Values) {
                assembledTrack.AddRange(dataChunk);
            }

            // The assembled bytes are parsed for headers and handed to the party as an in-memory
            // track with no file.
            Game.party.SetTrack(new Disk.TrackFile() {
                contents = assembledTrack.ToArray(),
                file = null,
                track = TrackMaster.ParseHeaders(assembledTrack.ToArray())
            });

            LowDebug.Log($"Done! Assembled {assembledTrack.Count} bytes into the memory track ({Game.network.downloadedMemoryTrack}). Sending OK signal...");
            // Tells the master this payload is complete.
            Send(new NetworkMessage() {
                controller = EController.TRACK_RECEPTION_STATUS,
                data = Game.network.controllers[EController.TRACK_RECEPTION_STATUS].Encode(new Networking.Controllers.TrackReceptionStatus.Info() {
                    payloadID = payloadID,
                    finishedReceivingEverything = true
                })
            });
            LowDebug.Log($"Sent OK TRACK signal for payload ID {payloadID}!");
        }
        else {
            LowDebug.Log("Track download status: " + (trackBuilder.Count - remainingChunks) + "/" + trackBuilder.Count + "(" + GetTrackBuilderPercentage() + "%)");
        }
    }

    public int GetTrackBuilderPercentage() {
        // The percentage is the share of filled slots. Example: 1 slot missing out of 4 gives
        // round((1 - 0.25) * 100) = 75. An empty builder has received nothing: 0.
        if (trackBuilder.Count == 0) return 0;
        return (int)Mathf.Round((1 - (GetTrackBuilderStatus() / (float)trackBuilder.Count)) * 100);
    }

    public int GetTrackBuilderStatus() {
        // Counts the null slots, which is the number of chunks still missing.
        return trackBuilder.Count - trackBuilder.ToArray().Where(o => o.Value != null).Count();
    }

    public void ReSendMemoryTrackDataChunkTo(System.Net.IPAddress address, uint receivedPayloadID, ushort chunkID) {
        // Requests for another payload id are dropped.
        if (receivedPayloadID != payloadID) {
            LowDebug.LogWarning("Discarded obsolete copy request for a track data chunk (Payload ID " + receivedPayloadID + " but expected " + payloadID + ", chunk " + chunkID + ")");
            return;
        }

        if (downloadedMemoryTrack == null) {
            LowDebug.LogWarning("Someone asked me to resend a memory track data chunk (Payload ID " + receivedPayloadID + ", chunk " + chunkID + ") but there are NO memory tracks.");
            return;
        }

        // Uses the same chunk count as SendTrackDataTo, so indices match the original transfer.
        ushort chunkCount = (ushort)Mathf.CeilToInt(downloadedMemoryTrack.contents.Length / (float)TRACK_DATA_CHUNK_SIZE);

        List<byte> remainingData = new List<byte>(downloadedMemoryTrack.contents);

        // Chunk 2 of a 2500-byte track starts at byte 2048 and copies min(2500 - 2048, 1024) = 452
        // bytes.
        int byteOffset = chunkID * TRACK_DATA_CHUNK_SIZE;

        try {
            // An out-of-range chunk index makes GetRange throw an ArgumentException, which is
            // logged below.
            var data = new Networking.Controllers.TrackData.Info(remainingData.GetRange(byteOffset, Mathf.Min(remainingData.Count - (byteOffset), TRACK_DATA_CHUNK_SIZE)).ToArray(), chunkID, chunkCount, downloadedMemoryTrack.track.id.ToString(), payloadID);

            NetworkMessage msg = new NetworkMessage() {
                controller = EController.TRACK_DATA,
                data = Game.network.controllers[EController.TRACK_DATA].Encode(data)
            };

            Send(msg, address);
        }
        catch (ArgumentException e) {
            LowDebug.LogError($"Tried to get range {byteOffset}<>{byteOffset + TRACK_DATA_CHUNK_SIZE} from a list of size {remainingData.Count}. This should NOT happen. Exception details below:");
            LowDebug.LogError(e);
        }
    }

    private IEnumerator SendTrackDataTo(System.Net.IPAddress address, Disk.TrackFile file, uint payloadID) {
        // The transfer starts on the next frame rather than inside the caller's call.
        yield return null;

        if (file == null) {
            LowDebug.Log(String.Format("File is null! Will not send track data to {0}, canceling track transfer.", address));
            yield break;
        }

        List<byte> remainingData = new List<byte>(file.contents);

        // The count is rounded up so the last partial slice gets its own chunk.
        ushort chunkCount = (ushort)Mathf.CeilToInt(file.contents.Length / (float)TRACK_DATA_CHUNK_SIZE);

        LowDebug.Log("Preparing to send " + remainingData.Count + " bytes in " + chunkCount + " chunks of " + TRACK_DATA_CHUNK_SIZE + " bytes - payload ID " + payloadID + "...");

        for (ushort i = 0; i < chunkCount; i++) {
            // Each slice is taken from the front and then removed, so the offset stays 0 and the
            // list shrinks by each chunk's size.
            int byteOffset = 0;
            int copySize = Mathf.Min(remainingData.Count, TRACK_DATA_CHUNK_SIZE);
            List<byte> chunk = remainingData.GetRange(byteOffset, copySize);
            remainingData.RemoveRange(byteOffset, copySize);

            var data = new Networking.Controllers.TrackData.Info(chunk.ToArray(), i, chunkCount, file.track.id.ToString(), payloadID);

            NetworkMessage msg = new NetworkMessage() {
                controller = EController.TRACK_DATA,
                data = Game.network.controllers[EController.TRACK_DATA].Encode(data)
            };

            Send(msg, address);
            
            // The coroutine yields after chunk 0, 2, 4 and so on, pacing the transfer over frames.
            if (i % TRACK_DATA_CHUNKS_AT_ONCE == 0) yield return null;
        }

        LowDebug.Log("Done sending track! Payload ID " + payloadID);
    }

    /// <summary>
    /// Unpacks the broadcast client's punch request into the address bytes and port overload.
    /// </summary>
    private void PunchUDP((byte[], ushort) data) => PunchUDP(data.Item1, data.Item2);

    private void PunchUDP() {
        // Relay sessions never punch.
        if (isUsingRelay)
            return;

        // A client punches its master without an endpoint; any other case only logs an error.
        if (!IsMaster && IsExchanging) {
            client.Punch(null);
        }
        else {
            LowDebug.LogError("No endpoint supplied for client->master punching. Doing nothing.");
        }
    }

    /// <summary>
    /// The master punches the endpoint given by the broadcast server; a client receiving one only
    /// logs an error.
    /// </summary>
    private void PunchUDP(byte[] ipAddress, ushort port) {
        if (isUsingRelay)
            return;

        if (IsMaster) {
            // Master has given us a specific endpoint to send a packet to, for punching
            System.Net.IPEndPoint endpoint = new IPEndPoint(new System.Net.IPAddress(ipAddress), port);
            LowDebug.Log("Broadcast client instructed me to punch " + endpoint.Address + ":" + endpoint.Port);
            server.Punch(endpoint);
        }
        else if (IsExchanging) {
            LowDebug.LogError("No endpoint should be supplied when doing master->client punching. Doing nothing.");
        }
    }

    public void LoadEndpointsFromXML(string xml) {
        XmlDocument doc = new XmlDocument();
        // Without a resolver, external entities and DTDs referenced by the XML are not fetched.
        doc.XmlResolver = null;
        doc.LoadXml(xml);

        // Endpoints live under a root HOSTS element with optional API, BROADCAST and RELAY
        // children.
        XmlNode hosts = doc.SelectSingleNode("HOSTS");
        XmlNode api = hosts.SelectSingleNode("API");
        XmlNode broadcast = hosts.SelectSingleNode("BROADCAST");
        XmlNode relay = hosts.SelectSingleNode("RELAY");

        if (api != null) {
            // A missing attribute keeps the current value, and a non-numeric port makes
            // Convert.ToInt32 throw.
            API_ADDR = api.Attributes["addr"]?.Value ?? API_ADDR;
            API_PORT = Convert.ToInt32(api.Attributes["port"]?.Value ?? API_PORT.ToString());
        }

        if (broadcast != null) {
            BROADCAST_ADDR = broadcast.Attributes["addr"]?.Value ?? BROADCAST_ADDR;
        }

        if (relay != null) {
            // Missing relay attributes fall back to the API address and port, not to the relay
            // defaults.
            RELAY_ADDR = relay.Attributes["addr"]?.Value ?? API_ADDR;
            RELAY_PORT = Convert.ToInt32(relay.Attributes["port"]?.Value ?? API_PORT.ToString());
        }

        LowDebug.Log($"Post-loading endpoints are: " +
                $"API={API_ADDR}:{API_PORT}, " +
                $"Broadcast={BROADCAST_ADDR}"
            );
    }
}
