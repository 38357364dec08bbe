/*
 * Lobby state of the local party: the non-local members, which drivers have the current track
 * ready, the chosen track and mods, and whether others may join. Game.i.OnPlayerListChange drives
 * member bookkeeping. SetTrack turns a track file into a preview sprite; on the master, it also
 * pushes the track to remote members and marks them not ready until they report back. On the
 * master, ready-state and player-list changes send lobby updates to remote members. SetReadyState
 * and SetTrack raise their events through UnityMainThreadDispatcher, so their listeners run on the
 * main thread.
 */
using Networking;
using Networking.Controllers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using UnityEngine;

public class Party : MonoBehaviour {
    
    /// <summary>
    /// Set in Awake, in EnterParty on the master, and by SetTrack(null); cleared only when SetTrack
    /// receives a file.
    /// </summary>
    bool isLoadingTrack;

    public int maxPlayers = 8;

    public bool IsPublic {
        get {
            return Game.network.broadcastCurrentLobby;
        }
    }

    public bool IsJoinable {
        get {
            // members holds the non-local players, and the +1 counts the local one. With
            // maxPlayers at 8, members.Count must be 6 or less. Joining also needs a group, the
            // master role, and either the menu or the post-race step.
            return IsInGroup && members.Count + 1 < maxPlayers && Game.network.IsMaster && (Game.i.isInMenu || Game.race.raceStep == Race.ERaceStep.POST_RACE);
        }
    }

    public Sprite TrackSprite { get; private set; }

    public bool IsInGroup { get; private set; }

    public bool IsLoadingTrack {
        get {
            return IsDownloadingTrack || isLoadingTrack;
        }
    }

    public bool IsDownloadingTrack
    {
        get
        {
            // A client counts as downloading while the track builder status is non-zero; the
            // master never downloads.
            return !Game.network.IsMaster && Game.network.GetTrackBuilderStatus() != 0;
        }
    }

    public string[] mods = new string[0];

    /// <summary>
    /// Holds readiness for remote drivers; local drivers rely on it only while a track is loading
    /// (see GetReadyState).
    /// </summary>
    Dictionary<Driver, bool> trackReadyState = new Dictionary<Driver, bool>();
    List<Driver> members = new List<Driver>();

    #region EVENTS
    public event Action<Disk.TrackFile> OnTrackChange;
    public event Action<IEnumerable<Driver>, IEnumerable<Driver>> OnPlayerListUpdate;
    public event Action<Driver, bool> OnReadyStateChange;
    public event Action<Driver> OnPlayerUpdate;
    #endregion

    public bool IsReadyToLaunch() {
        // Every player, local ones included, must be ready. An empty player list counts as ready
        // while in a group, since 0 equals 0.
        return Game.party.IsInGroup && Game.i.Players.FindAll(o => GetReadyState(o)).Count == Game.i.Players.Count;
    }

    #region PLAYER MANAGEMENT
    public void SendPlayerInfoToMaster(Driver player) {
        // The master decodes its own message locally instead of sending it, so both paths go
        // through the same UPDATE_PLAYER controller.
        byte[] data = Game.network.controllers[EController.UPDATE_PLAYER].Encode(new UpdatePlayer.Info(player.id) { colors = player.colors, isYourself = false, name = player.Name, sheetName = player.sheetName, plannedPosition = player.plannedPosition, horn = player.horn });

        if (Game.network.IsMaster) {
            Game.network.controllers[EController.UPDATE_PLAYER].Decode(data, null);
            return;
        }
        Game.network.Send(new NetworkMessage {
            controller = EController.UPDATE_PLAYER,
            data = data
        }, null);
    }

    public IReadOnlyList<Driver> RemotePlayers {
        get {
            return members.AsReadOnly();
        }
    }

    public void ChangeCar(byte id, string sheetName, byte[] colors) {

        Driver player = Game.i.GetPlayer(id);
        // ToArray copies the colour bytes, so the driver does not share the caller's array.
        player.colors = colors.ToArray();
        player.SetSheetName(sheetName);

        SoundPlayer.Play("sfx_ui_next", SoundPlayer.EChannelType.SFX, 1f, 1f, false);

        SendPlayerInfoToMaster(player);
    }

    public Dictionary<byte, bool> GetReadyStates() {
        Dictionary<byte, bool> readyStates = new Dictionary<byte, bool>();
        foreach (Driver d in Game.i.Players) {
            readyStates[d.id] = GetReadyState(d);
        }
        return readyStates;
    }
    public bool GetReadyState(Driver player) {
        // Local drivers are ready whenever no track is loading. Other drivers, and local drivers
        // during loading, need a true entry; a missing entry means not ready.
        if (player.IsLocal && !IsLoadingTrack) {
            return true;
        }
        return trackReadyState.TryGetValue(player, out bool ok) && ok;
    }
    public void SetReadyState(Driver driver, bool ready = true) {
        // This acts only on a first entry or a real change, so repeating the same value sends no
        // lobby update and fires no event.
        if (!trackReadyState.TryGetValue(driver, out bool lastReadyState) || lastReadyState != ready) {
            trackReadyState[driver] = ready;
            LowDebug.Log($"Set ready state {(ready ? "OK" : "NOT READY")} for player {driver.playerName} ID {driver.id}");
            if (Game.network.IsMaster)
                SendLobbyUpdateToEveryone();
            UnityMainThreadDispatcher.Instance().Enqueue(() => {
                OnReadyStateChange?.Invoke(driver, ready);
            });
        }
    }
    #endregion

    #region TRACK MANAGEMENT

    public void SetTrack(Disk.TrackFile file)
    {
        // The track is stored first, so Update and the EnterParty callback see it. A null file
        // puts the party back into loading.
        Game.network.downloadedMemoryTrack = file;
        if (file == null)
        {
            isLoadingTrack = true;
        }
        else
        {
            // The file contents are loaded as an image and shown through a 256x256 sprite pivoted
            // at its centre. The previous sprite is destroyed before it is replaced.
            Texture2D tex = new Texture2D(256, 256)
            {
                filterMode = FilterMode.Trilinear
            };
            tex.LoadImage(file.contents);
            if (TrackSprite != null)
                Destroy(TrackSprite);
            TrackSprite = Sprite.Create(tex, new Rect(0, 0, 256, 256), Vector2.one * 0.5f);
            LowDebug.Log($"Created a new sprite for the trackfile {file.track.trackName} and destroyed the previous one, if any. New sprite is {TrackSprite.GetHashCode()}");
            if (Game.network.IsMaster)
            {
                Game.network.DeclareNewPayload();
                // Each remote member's SetReadyState(false) triggers its own lobby broadcast on
                // the master, so n remote members produce n broadcasts.
                foreach (Driver driver in members.Where((o) => o.IsRemote))
                {
                    LowDebug.Log("Sending memory track data to " + driver.playerName);
                    Game.network.SendMemoryTrackDataTo(driver.remoteAddress);
                    // Wait for driver to declare ready once it has loaded
                    SetReadyState(driver, false);
                }
            }
            // Loading clears only after the sends; from here on, GetReadyState reports local
            // drivers as ready.
            isLoadingTrack = false;
            UnityMainThreadDispatcher.Instance().Enqueue(() => {
                OnReadyStateChange?.Invoke(Game.i.localPlayer, !IsLoadingTrack);
            });
        }
        // OnTrackChange also fires for a null file, so listeners can clear the old track.
        UnityMainThreadDispatcher.Instance().Enqueue(() =>
        {
            OnTrackChange?.Invoke(file);
        });
    }
    #endregion
    public void EnterParty() {
        if (IsInGroup) {
            LowDebug.LogError("Entered lobby TWICE? Tried to enter lobby, but i'm already in a playergroup! This should not happen!!");
            return;
        }
        IsInGroup = true;
        // This resets the five-second re-request timer used by Update.
        lastMapCheckTime = DateTime.Now;
        Destroy(TrackSprite);
        if (Game.network.IsMaster) {
            isLoadingTrack = true;
            // After the track list refresh, the master picks a random valid track, unless a track
            // has been set by then or another refresh is still running.
            Disk.UpdateTrackList(Game.network.isLoggedIn, () =>
            {
                if (Game.network.IsMaster && Game.network.downloadedMemoryTrack == null && !Disk.IsUpdatingTrackList)
                {
                    SetTrack(PickRandomValidTrack(Disk.tracks));
                }
            });
            // Transformative mods are snapshotted when entering as master and again when leaving.
            mods = Disk.GetLoadedTransformativeMods().ToArray();
        }
    }

    public void LeaveParty() {
        if (!IsInGroup) {
            LowDebug.Log("Tried to leave a party, but i'm not in a party at all. This may happen when exiting the editor. Please ignore this message.");
        }
        // Leaving proceeds even when not in a group. A client first sends LEAVE, then zombie and
        // ghost drivers are destroyed and the connection dropped.
        IsInGroup = false;
        if (Game.network.GetIdentity() == MonoNetwork.EIdentity.CLIENT)
            Game.network.Send(new NetworkMessage { controller = EController.LEAVE, data = Game.network.controllers[EController.LEAVE].Encode(new Leave.Info()) });
        Game.i.DestroyZombieDrivers();
        Game.i.DestroyGhostPlayers();
        Game.network.DisconnectExisting(true);
        mods = Disk.GetLoadedTransformativeMods().ToArray();
    }

    public void NotifyPlayerUpdate(Driver player) {
        OnPlayerUpdate?.Invoke(player);
    }

    /// <summary>
    /// Local members, members in except, and members without an address are skipped. Each recipient
    /// gets its own player list, where isYourself marks the entries whose remoteAddress equals the
    /// recipient's.
    /// </summary>
    void SendLobbyUpdateToEveryone(List<Driver> except = null) {
        foreach (Driver player in members) {
            if (player.IsRemote) {
                if (except == null || !except.Contains(player)) {
                    IPAddress recipient = player.remoteAddress;
                    if (recipient != null) {
                        UpdateLobby.Info info = new UpdateLobby.Info(mods, Game.network.serializationFriendlyReadyStatus, Game.i.Players.Select((o) => new UpdatePlayer.Info(o.id) { name = o.playerName, isYourself = o.remoteAddress == recipient, colors = o.colors, plannedPosition = o.plannedPosition, sheetName = o.sheetName, horn = o.horn }).ToList());
                        byte[] data = Game.network.controllers[EController.UPDATE_LOBBY].Encode(info);

                        Game.network.Send(new Networking.NetworkMessage() {
                            controller = EController.UPDATE_LOBBY,
                            data = data
                        }, recipient);
                    }
                }
            }
        }
    }
    void Awake() {
        isLoadingTrack = true;
        Game.i.OnPlayerListChange += OnPlayerListChange;
    }

    void OnPlayerListChange() {
        // The members list is rebuilt and compared with the readiness keys. For example, keys
        // {A,B} with members {B,C} give removed {A} and new {C}. Local drivers are never counted
        // as removed.
        members = Game.i.Players.FindAll(o => !o.IsLocal);
        List<Driver> removedPlayers = trackReadyState.Keys.Where(o => !o.IsLocal && !members.Contains(o)).ToList();
        List<Driver> newPlayers = members.FindAll((o) => !trackReadyState.ContainsKey(o));
        foreach (Driver p in removedPlayers)
        {
            trackReadyState.Remove(p);
        }
        foreach (Driver p in newPlayers)
        {
            // New non-remote members start ready; remote members start not ready until they
            // report.
            trackReadyState[p] = !p.IsRemote;
        }
        // The badge unlocks at exactly seven non-local members, and the call is skipped when there
        // is no content server client.
        if (members.Count == 7) {
            Game.network.contentServerClient?.UnlockBadge(ContentServerHTTPClient.EBadge.FULL_TEAM);
        }
        if (Game.network.IsMaster) {
            // The new players are left out of this broadcast; only the existing remote members
            // receive it.
            SendLobbyUpdateToEveryone(newPlayers);
        }
        OnPlayerListUpdate?.Invoke(newPlayers, removedPlayers);
    }

    DateTime lastMapCheckTime = DateTime.Now;

    public Disk.TrackFile PickRandomValidTrack(List<Disk.TrackFile> list) {
        // Only VALID tracks are candidates. The integer Random.Range excludes its upper bound, so
        // any index from 0 to Count-1 can come up. The result is null when no track is valid.
        List<Disk.TrackFile> validTracks = list.FindAll((o) => o.track.validity == ObvoTia.Shared.TrackInfo.EValidity.VALID);
        LowDebug.Log($"Found {validTracks.Count} VALID tracks for the party. Gonna pick one of them if any.");
        try {
            if (validTracks.Count > 0) {
                return validTracks[UnityEngine.Random.Range(0, validTracks.Count)];
            }
        } catch (Exception ex) {
            LowDebug.LogError(ex);
        }
        return null;
    }

    void Start() {

    }

    void Update() {
        if (Game.network.IsExchanging && IsInGroup) {
            // A non-master client that is not ready and has no track asks for missing chunks at
            // most every five seconds. Holding a track keeps resetting the timer, so the first
            // request comes five seconds after the track is missing.
            if (!IsReadyToLaunch() && Game.network.downloadedMemoryTrack == null) {
                // Got no track data for some reason. Let's ask again.
                if (!Game.network.IsMaster) {
                    if ((DateTime.Now - lastMapCheckTime).TotalSeconds > 5) {
                        LowDebug.LogWarning("I should have the map by now, but I have nothing. Requesting a new copy.");
                        Game.network.SendAllMissingTrackDataChunksSignal();
                        lastMapCheckTime = DateTime.Now;
                    }
                }
            }
            if (Game.network.downloadedMemoryTrack != null) {
                lastMapCheckTime = DateTime.Now;
            }
        }
    }
}
