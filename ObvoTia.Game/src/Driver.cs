/*
 * Drives one racer's car, whether a local player, a remote peer, a scripted zombie, a replay ghost
 * or a menu demo car, according to the brain field. Update and FixedUpdate branch on that brain:
 * local input triggers replacement and power-ups, remote and ghost cars are pulled toward queued
 * states, and local or zombie cars record demo events during the race. CheckLayoutFollowing walks
 * the track layout element by element to count laps, set the finish time and replace drivers who
 * stay off track. WriteIfBestTime inserts a finish into the track leaderboard and then uploads or
 * saves the track with the new record. SpawnCar must run before most members, since they use the
 * vehicle it creates.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using DG.Tweening;
using Networking.Controllers;
using ObvoTia.Shared;

public class Driver : MonoBehaviour
{
    /// <summary>
    /// Selects which code path controls the car; LOCAL, REMOTE, ZOMBIE, DEMO_CIRCULAR and
    /// DEMO_REPLAY each get a convenience property below, and NONE is checked directly in SpawnCar.
    /// </summary>
    public enum EBrainType
    {
        LOCAL, REMOTE, NONE, ZOMBIE, DEMO_CIRCULAR, DEMO_REPLAY
    }

    public bool IsRemote { get { return brain == EBrainType.REMOTE; } }
    public bool IsLocal{ get { return brain == EBrainType.LOCAL; } }
    public bool IsZombie { get { return brain == EBrainType.ZOMBIE; } }
    public bool IsDemoCircular { get { return brain == EBrainType.DEMO_CIRCULAR; } }
    public bool IsGhost { get { return brain == EBrainType.DEMO_REPLAY; } }

    public EBrainType brain = EBrainType.NONE;

    public string Name { get { return playerName; } set { playerName = value; } }
    public System.Net.IPAddress remoteAddress;
    public byte id;
    public string playerName;
    /// <summary>
    /// Seconds without reaching a new layout element before a local driver sees the next element
    /// hinted.
    /// </summary>
    public float timeBeforeRacingHint = 1.5f;
    /// <summary>
    /// Seconds a driver must stay off track, accumulated in outOfTrackTime, before being replaced.
    /// </summary>
    public float timeBeforeReplacement = 1f;
    public byte horn = 1;
    public byte[] colors = new byte[Disk.MAX_COLOR_COUNT];
    /// <summary>
    /// Extra allowance added inside GetMaxLayoutDistanceAllowed before the whole sum is multiplied
    /// by ten.
    /// </summary>
    public float maxLayoutBonusDistanceAllowed = 3.5f;
    /// <summary>
    /// Catch-up tuning used for ghost playback, while remote drivers read the live network settings
    /// through the properties below.
    /// </summary>
    [SerializeField] private NetworkSettings demoSettings = null;
    public string token = string.Empty;

    /// <summary>
    /// These read the network settings on every access, so changes to those settings apply on the
    /// next physics step.
    /// </summary>
    public float NetStateCatchUpSpeed { get { return Game.network.networkSettings.netStateCatchUpSpeed; } }
    public float AdditionalRemoteNetCatchUpSpeed { get { return Game.network.networkSettings.additionalRemoteNetCatchUpSpeed; } }
    public float NetStateCatchUpDistanceLimit { get { return Game.network.networkSettings.netStateCatchUpDistanceLimit; } }
    public float NetStateCatchUpRotationThreshold { get { return Game.network.networkSettings.netStateCatchUpRotationThreshold; } }
    public int CatchUpLimit { get { return Game.network.networkSettings.catchUpLimit; } }

    /// <summary>
    /// Recording happens only in game, for local or zombie brains, and only while the mod state is
    /// below ADDITIONAL_CONTENT.
    /// </summary>
    public bool ShouldRecordDemo { get { return Game.i.isInGame && (brain == EBrainType.LOCAL || brain == EBrainType.ZOMBIE) && Disk.ModState < Disk.EModState.ADDITIONAL_CONTENT; } }

    public PowerUp.EType? heldPowerUp;
    /// <summary>
    /// Write-only: true plays the in-race horn or the menu horn depending on game state; false does
    /// nothing.
    /// </summary>
    public bool isHorning { set { if (value) { if (Game.i.isInGame) { Horn(); } else { MenuHorn(); } } } }

    public byte plannedPosition;

    public bool hasCar
    {
        get { return vehicle != null; }
    }

    /// <summary>
    /// Falls back to the driver's own transform when no car has been spawned, so position code
    /// still has a target.
    /// </summary>
    public Transform vehicleTransform { get { return vehicle ? vehicle.transform : transform; } }

    private Vehicle vehicle;
    /// <summary>
    /// Horn cooldown window in seconds; IsHorning stays true for this long after each horn.
    /// </summary>
    private readonly float hornLength = 0.5f;
    private bool mustFollowLayout;
    /// <summary>
    /// Time.time of the last layout element change; pushed forward before GO so the hint timer
    /// starts from the race start.
    /// </summary>
    private float lastElementChange;
    private float lastHorn;
    private float outOfTrackTime;
    /// <summary>
    /// Queue of replay states, oldest first, consumed by CatchUpReplayPositions.
    /// </summary>
    private List<DemoEvents.CarState> demoStatesToCatchUp = new List<DemoEvents.CarState>();
    /// <summary>
    /// Queue of network states, oldest first, filled by AddCatchUpState and consumed by
    /// CatchUpNetworkPositions.
    /// </summary>
    private List<Networking.Controllers.CarState.Info> netStatesToCatchUp = new List<Networking.Controllers.CarState.Info>();
    public bool hasPickup { get { return heldPowerUp != null; } }
    private int _lap = 1;
    public int lap
    {
        get
        {
            return _lap;
        }
        private set
        {
            // Every lap change is logged with brain, name and id, which makes lap counting
            // traceable.
            LowDebug.Log("SET LAP TO " + value + " FOR PLAYER " + brain + " " + playerName + ":" + id);
            _lap = value;
        }
    }
    public bool hasFinishedRace { get { return FinishTime != null; } }
    private TimeSpan? _finishTime;
    public TimeSpan? FinishTime { get { return _finishTime; } set { _finishTime = value; } }
    public BoxCollider vehicleBiggestCollider { get { return vehicle.biggestCollider; } }
    public bool isFrozenInIceBlock { get; private set; }
    public string sheetName { get; private set; }
    public TrackLayoutElement currentTrackElement { get; private set; }
    public Vector2 zombieInputs { get; private set; }

    private ZombieBehaviour zombieBehaviour;

    /// <summary>
    /// Random offset for the circular demo's steering oscillation, so demo cars do not all turn in
    /// step.
    /// </summary>
    private float demoCircularSeed;
    /// <summary>
    /// Demo being recorded, for local or zombie drivers, or played back, for ghosts.
    /// </summary>
    private Demo currentDemo;

    #region Monobehaviour
    void Awake()
    {
        if (IsDemoCircular)
        {
            // Circular demo cars already carry their Vehicle component and are not registered as
            // players.
            vehicle = GetComponent<Vehicle>();
            sheetName = vehicle.sheet.name;
            playerName = "CIRCULAR_" + demoCircularSeed;
            Name = playerName;
            vehicle.externalDriver = this;
            demoCircularSeed = UnityEngine.Random.value * 100;
        }
        else
        {
            // Other drivers get a car id, join the player list and survive scene loads so they
            // persist from menu to race.
            id = Game.i.GetNewCarID();
            Game.i.Players.Add(this);
            DontDestroyOnLoad(this);
        }
    }

    void Update()
    {
        if (Game.i.isInGame && vehicle != null)
        {
            //Checking layout coherency
            if (mustFollowLayout)
            {
                CheckLayoutFollowing();
                //Replace
                if (!IsGhost)
                {
                    // A local player can ask to be replaced when not already being returned, and
                    // any non-ghost car that falls below -100 on Y is replaced automatically.
                    if (((Input.GetButtonDown("Replace") && IsLocal && !IsBeingReturned()) || (vehicle.transform.position.y < -100)))
                    {
                        ReplaceOnTrackElement(currentTrackElement.previous == null ? currentTrackElement : currentTrackElement);
                    }
                    if (IsZombie) { ComputeZombieBehavior(); }
                }
            }

            // Finished drivers stop being tracked on the layout and are paralyzed once; the
            // IsParalyzed check stops this from repeating every frame.
            if (hasFinishedRace && !vehicle.IsParalyzed())
            {
                mustFollowLayout = false;
                vehicle.Paralyze();
            }

            //Power Up triggering
            if (IsLocal && hasPickup && Input.GetButtonDown("Jump"))
            {
                // The trigger is always sent over the network, but it is applied here only on the
                // master or while testing a track; in every case the held pickup is cleared.
                Game.network.SendPowerUpTrigger(heldPowerUp.Value, id);
                if (Game.network.IsMaster || Game.i.isTestingTrack) { TriggerPowerUp(heldPowerUp.Value); }
                heldPowerUp = null;
            }

            //Replay
            if (IsGhost)
            {
                AdvanceDemoPlayback();
            }
        }

        if (IsDemoCircular)
        {
            ComputeDemoCircularMovements();
        }
    }

    void FixedUpdate()
    {
        if (Game.i.isInGame)
        {
            if (IsRemote)
            {
                // Catch-up runs in physics steps, so Time.deltaTime inside it is the fixed
                // timestep.
                CatchUpNetworkPositions();
            }
            if (IsGhost)
            {
                CatchUpReplayPositions();
            }
            //Record Replay
            if (ShouldRecordDemo && Game.race.raceStep == Race.ERaceStep.GO)
            {
                RecordDemoState();
            }
        }
    }
    #endregion

    #region Replay
    private void RecordDemoState()
    {
        // A horn event is added on every step of the half-second horn window, not just once,
        // before the car state of that step.
        if (IsHorning())
        {
            currentDemo.Add(new DemoEvents.Horn().Register(this, vehicle));
        }
        currentDemo.Add(new DemoEvents.CarState().Register(this, vehicle));
    }

    private void CatchUpReplayPositions()
    {
        if (demoStatesToCatchUp.Count > 0)
        {
            // If too many states pile up, only the oldest is kept, so the ghost does not try to
            // replay a long backlog.
            if (demoStatesToCatchUp.Count > demoSettings.catchUpLimit)
            {
                LowDebug.LogWarning("Ridiculous number of DEMO states to catch up to (" + demoStatesToCatchUp.Count + ") for ghost " + id + ", jumping to 0 instead");
                demoStatesToCatchUp = new List<DemoEvents.CarState>() { demoStatesToCatchUp[0] };
            }

            DemoEvents.CarState toCatchUp = demoStatesToCatchUp[0];
            bool canRemove = true;
            float speed = demoSettings.netStateCatchUpSpeed;

            // Consumes states while the car gets close enough to each one in a single step, so a
            // car that is near the target can skip through several queued states in one call; it
            // stops at the first state that is still too far off in position or angle.
            while (canRemove && demoStatesToCatchUp.Count > 0)
            {
                toCatchUp = demoStatesToCatchUp[0];
                //Position
                vehicleTransform.position = Vector3.Slerp(vehicleTransform.position, toCatchUp.Position, speed * Time.deltaTime);
                if (Vector3.Distance(vehicleTransform.position, toCatchUp.Position) > demoSettings.netStateCatchUpDistanceLimit)
                {
                    canRemove = false;
                }

                //Angle
                vehicleTransform.rotation = Quaternion.Slerp(vehicleTransform.rotation, toCatchUp.Rotation, speed * Time.deltaTime);
                if (Mathf.Abs(Quaternion.Angle(vehicleTransform.rotation, toCatchUp.Rotation)) > demoSettings.netStateCatchUpRotationThreshold) //normalized rotation on most recent angle
                {
                    canRemove = false;
                }

                //Set velocity
                SetVelocity(toCatchUp.Velocity);
                SetAngularVelocity(toCatchUp.AngularVelocity);

                if (canRemove)
                {
                    demoStatesToCatchUp.RemoveAt(0);
                }
            }
        }
    }
    #endregion

    #region Network catch up
    /// Remote only
    private void CatchUpNetworkPositions()
    {
        if (netStatesToCatchUp.Count > 0)
        {
            if (Game.network.traceNetworkCommunication)
            {
                LowDebug.Log(netStatesToCatchUp.Count + " states to catch up to for player " + playerName + " id " + id);
            }
            // Same backlog cap as for ghosts, but using the network catch-up limit; only the
            // oldest pending state survives.
            if (netStatesToCatchUp.Count > CatchUpLimit)
            {
                LowDebug.LogWarning("Ridiculous number of states to catch up to (" + netStatesToCatchUp.Count + ") for player " + id + ", jumping to 0 instead");
                netStatesToCatchUp = new List<Networking.Controllers.CarState.Info>() { netStatesToCatchUp[0] };
            }

            Networking.Controllers.CarState.Info toCatchUp = netStatesToCatchUp[0];
            bool canRemove = true;
            // Non-master peers add AdditionalRemoteNetCatchUpSpeed, so they converge faster than
            // the master.
            float speed = NetStateCatchUpSpeed + (Game.network.IsMaster ? 0 : AdditionalRemoteNetCatchUpSpeed);

            while (canRemove && netStatesToCatchUp.Count > 0)
            {
                toCatchUp = netStatesToCatchUp[0];
                // Each field of a network state is optional; missing position, rotation or
                // velocity values leave that part of the car untouched and cannot block removal.
                if (toCatchUp.position != null)
                {
                    vehicleTransform.position = Vector3.Slerp(vehicleTransform.position, toCatchUp.position.Value, speed * Time.deltaTime);
                    if (Vector3.Distance(vehicleTransform.position, toCatchUp.position.Value) > NetStateCatchUpDistanceLimit)
                    {
                        if (Game.network.traceNetworkCommunication)
                        {
                            LowDebug.Log("Position to catch up: " + toCatchUp.position.Value + " instead of " + vehicleTransform.position + " (" + Vector3.Distance(vehicleTransform.position, toCatchUp.position.Value) + ")");
                        }
                        canRemove = false;
                    }
                }

                if (toCatchUp.rotation != null)
                {
                    vehicleTransform.rotation = Quaternion.Slerp(vehicleTransform.rotation, toCatchUp.rotation.Value, speed * Time.deltaTime);
                    if (Mathf.Abs(Quaternion.Angle(vehicleTransform.rotation, toCatchUp.rotation.Value)) > NetStateCatchUpRotationThreshold) //normalized rotation on most recent angle
                    {
                        if (Game.network.traceNetworkCommunication)
                        {
                            LowDebug.Log("Rotation to catch up " + Mathf.Abs(Quaternion.Angle(vehicleTransform.rotation, toCatchUp.rotation.Value)));
                        }
                        canRemove = false;
                    }
                }

                if (toCatchUp.velocity != null)
                {
                    SetVelocity(toCatchUp.velocity.Value);
                }

                if (toCatchUp.angularVelocity != null)
                {
                    SetAngularVelocity(toCatchUp.angularVelocity.Value);
                }

                if (canRemove)
                {
                    netStatesToCatchUp.RemoveAt(0);
                }
            }
        }
        else if (Game.network.traceNetworkCommunication)
        {
            LowDebug.Log("Clean state");
        }
    }

    public void AddCatchUpState(Networking.Controllers.CarState.Info state)
    {
        // The horn flag goes through the isHorning setter, so it plays a menu or race horn
        // depending on the game state.
        if (state.isHorning != null)
        {
            isHorning = state.isHorning.Value;
        }
        // During GO the remote finish time is copied from each state, so a state with no finish
        // time clears it again.
        if (Game.race.raceStep == Race.ERaceStep.GO)
        {
            if (Game.network.IsMaster)
            {
                //If here, no finish time was obtained previously.
                if (!FinishTime.HasValue && state.finishTime.HasValue)
                {
                    LowDebug.Log("Obtained catch up state with a finish time for a remote player who have none (they are " + brain + " " + playerName + ":" + id + "). Setting their finish time to " + state.finishTime.Value.TotalMilliseconds);
                    //Check if the new record announced is good and writeit if yes
                    WriteIfBestTime(state.finishTime.Value);
                }
            }

            FinishTime = state.finishTime;
        }

        //Only catch up if the player has something to do in the game!
        if (Game.race.raceStep != Race.ERaceStep.POST_RACE)
        {
            netStatesToCatchUp.Add(state);
        }
    }

    #endregion
    #region Bestscore catch up
    /// <summary>
    /// Walks leaderboard ranks from the top and acts at the first rank that is empty or slower than
    /// the new time, then returns, so at most one record is written per call. Nothing is written
    /// when the leaderboard is empty or no rank is beaten.
    /// </summary>
    private void WriteIfBestTime(TimeSpan finishTime)
    {
        TimeSpan currentTime = finishTime;

        for (byte i = 0; i < TrackMaster.trackInfo.leaderboard.Length; i++)
        {
            TrackInfo.Record currentRecordOnThisRank = TrackMaster.trackInfo.leaderboard[i];

            LowDebug.Log("Checking if I can write my score " + finishTime + " to the leaderboards.... Comparing to record (empty?" + currentRecordOnThisRank.IsEmpty + ") of " + currentRecordOnThisRank.FinishTime + ".");

            // The mod-state check sits inside the loop, so with a non-empty leaderboard it returns
            // on the first rank before any comparison.
            if (Disk.ModState >= Disk.EModState.ADDITIONAL_CONTENT)
            {
                LowDebug.Log("I can't write this score to the leaderboards, because my modstate is " + Disk.ModState + ". Writing such a score could make this record unbeatable for other people!");
                return;
            }

            if (currentRecordOnThisRank.IsEmpty || currentRecordOnThisRank.FinishTime > currentTime.TotalMilliseconds)
            {
                //New record
                byte rankAchieved = TrackMaster.trackInfo.AddRecord(new TrackInfo.Record(currentTime.TotalMilliseconds, playerName));

                //Showoff!
                TrackInfo.Record previouslySecondBest = rankAchieved == TrackMaster.trackInfo.leaderboard.Length - 1 ? currentRecordOnThisRank : TrackMaster.trackInfo.leaderboard[rankAchieved + 1];
                LowDebug.Log("New record! " + playerName + " beat the race in " + currentTime.TotalMilliseconds + (previouslySecondBest.IsEmpty ? "" : ", beating previous record of [" + previouslySecondBest.ScoreHolder + "]"));

                //Replay
                if (rankAchieved == 0 && ShouldRecordDemo && currentDemo != null)
                {
                    LowDebug.Log(playerName + " is now the BEST RECORD HOLDER on this track! Added a demo of " + currentDemo?.Events?.Count + " events to be played back");
                    TrackMaster.bestTimeDemo = currentDemo;
                    currentDemo.FinalizeRecord();
                }

                //Unlocks
                if (!previouslySecondBest.IsEmpty && previouslySecondBest.FinishTime - 1000 < currentTime.TotalMilliseconds && IsLocal) { Game.network.contentServerClient?.UnlockBadge(ContentServerHTTPClient.EBadge.CLOSE_ONE); }

                //If track was not saved once, no online Id exists
                if (TrackMaster.wasTrackSavedOnce)
                {
                    //Update track!
                    byte[] recordTurnedTrackFileData = TrackMaster.Serialize();
                    if (Game.network.isLoggedIn && TrackMaster.HasOnlineId(TrackMaster.trackInfo))//update leaderboard online
                    {
                        LowDebug.Log("Uploading new map with embedded leaderboards:\n" + string.Join("\n", TrackMaster.trackInfo.leaderboard?.Select(o => o.ScoreHolder + "=>" + o.FinishTime)) + "\nLeaderboard Length:" + TrackMaster.trackInfo.leaderboard.Length + "\nNon empty length:" + TrackMaster.trackInfo.GetNonEmptyScoresCount());

                        // When the flag is set, the uploaded bytes are also written to a file in
                        // the working directory.
                        if (Game.i.copyUploadedTracksLocally) { System.IO.File.WriteAllBytes("1_" + TrackMaster.trackInfo.trackName + ".PNG", recordTurnedTrackFileData); }

                        Game.network.contentServerClient?.SumitNewRecordOnTrack(Game.i.localPlayer.token, recordTurnedTrackFileData);
                    }
                    else//if not logged in, still record to save
                    {
                        LowDebug.Log("Overwriting map on disk with embedded record because the user is not logged in (logged in?" + Game.network.isLoggedIn + ") or the track has never been uploaded (has online id?" + TrackMaster.HasOnlineId(TrackMaster.trackInfo) + ")");
                        Disk.SaveTrackLocalOverwriteByGUIDAsync(TrackMaster.trackInfo, recordTurnedTrackFileData);
                    }
                }
                else
                {
                    LowDebug.Log("Record will not be saved because the map has never been saved (wasTrackSavedOnce? " + TrackMaster.wasTrackSavedOnce + ")");
                }
                return;
            }
        }
    }
    #endregion

    public bool IsHorning()
    {
        // Example: a horn at Time.time 10.0 keeps this true until 10.5.
        return Time.time < lastHorn + hornLength;
    }

    public void MenuHorn()
    {
        // Menu horns work in menus and after the race, respect the same cooldown and are sent to
        // the network by id.
        if (Game.i.isInMenu || Game.race.raceStep == Race.ERaceStep.POST_RACE)
        {
            if (!IsHorning())
            {
                lastHorn = Time.time;
                SoundPlayer.Play("sfx_horn_" + horn, SoundPlayer.EChannelType.SFX, .75f);
                Game.network.SendMenuHorn(id);
            }
        }
    }

    public void TriggerPowerUp(PowerUp.EType powerUp)
    {
        // The activation is recorded only while heldPowerUp is still set, which is true on the
        // Update path because that path clears it after this call.
        if (ShouldRecordDemo && Game.race.raceStep == Race.ERaceStep.GO && heldPowerUp != null)
        {
            currentDemo.Add(new DemoEvents.PowerUpActivation().Register(this, vehicle));
        }
        // Finds the PowerUp component on the car's visuals whose type matches and runs its trigger
        // for this driver.
        vehicle.powerUpVisuals.GetComponents<PowerUp>().Where(o => o.GetPowerUpType() == powerUp).First().OnTrigger(vehicle, this);
        heldPowerUp = null;
    }

    public void FreezeVehicleInIceBlock(float time)
    {
        // A second freeze while already frozen is ignored, so freeze time never stacks.
        if (isFrozenInIceBlock)
        {
            return;
        }
        SoundPlayer.PlayAtPosition("sfx_powerup_ice_hit", vehicleTransform.position);
        isFrozenInIceBlock = true;
        vehicle.powerUpVisuals.GetComponent<IcePowerUp>().DisplayIceBlock(vehicle);
        vehicle.Paralyze();
        // The coroutine later hides the ice block, unparalyzes the car and clears the flag.
        StartCoroutine(UnfreezeFromIceBlockAfterTime(time));
    }

    private IEnumerator UnfreezeFromIceBlockAfterTime(float time)
    {
        yield return new WaitForSeconds(time);
        vehicle.powerUpVisuals.GetComponent<IcePowerUp>().HideIceBlock(vehicle);
        vehicle.Unparalyze();
        SoundPlayer.PlayAtPosition("sfx_powerup_ice_break", vehicleTransform.position);
        isFrozenInIceBlock = false;
    }

    public void ReplaceOnTrackElement()
    {
        // Replaces one element back, or on the current element when it is the first.
        ReplaceOnTrackElement(currentTrackElement.previous == null ? currentTrackElement : currentTrackElement.previous);
    }

    private void ReplaceOnTrackElement(TrackLayoutElement element)
    {
        // Steps back past elements flagged doNotReplaceOn, stopping at the first element even if
        // it carries the flag.
        for (; element.previous != null && element.doNotReplaceOn; element = element.previous) { }

        currentTrackElement = element;

        Vector3 newPos = element.GetNavigationPosition();
        LowDebug.Log("Replacing " + name + " on track element " + element.SheetName + " " + newPos);
        // The yaw comes from the entry direction: direction (0,1) gives -90 + 90 = 0 degrees, and
        // (1,0) gives 90 degrees.
        vehicle.Return(newPos, -Mathf.Atan2(element.entryConnection.entryDirection.y, element.entryConnection.entryDirection.x) * Mathf.Rad2Deg + 90f);
    }

    private float GetMaxLayoutDistanceAllowed(TrackLayoutElement trackElement)
    {
        // Example: length 3, bonus 3.5 and navigation height 0 give 10 times (1 + 3.5 + 0), so 45
        // units.
        return 10f * ((trackElement.length - 1) / 2f + maxLayoutBonusDistanceAllowed + trackElement.GetNavigationPosition().y / 4f);
    }

    private void CheckLayoutFollowing()
    {
        // Every element being followed must have a next element, or this check throws.
        if (currentTrackElement.next == null)
        {
            throw new Exception("Layout element " + this.currentTrackElement.gridPosition + " has NO NEXT ELEMENT! Could not check if the driver was following the track or not.");
        }
        if (!vehicle.IsBeingReturned())
        {
            // Before GO the change time keeps following Time.time, so no hint shows until the race
            // has run for timeBeforeRacingHint seconds.
            if (Game.race.raceStep != Race.ERaceStep.GO)
            {
                lastElementChange = Time.time;
            }
            if (!hasFinishedRace && IsLocal && lastElementChange < Time.time - timeBeforeRacingHint)
            {
                currentTrackElement.next.HintForThisFrame();
            }
            // Both distances apply VoidY to the car and navigation positions before measuring.
            float distToActualElement = Vector3.Distance(vehicle.transform.position.VoidY(), currentTrackElement.GetNavigationPosition().VoidY());
            float distToNextElement = Vector3.Distance(vehicle.transform.position.VoidY(), currentTrackElement.next.GetNavigationPosition().VoidY());
            float distForLayoutFollowingCheck = GetMaxLayoutDistanceAllowed(currentTrackElement);
            // The driver moves on to the next element as soon as it is closer to it than to the
            // current one.
            if (distToActualElement > distToNextElement)
            {
                if (currentTrackElement.isLoopEnder)
                {
                    lap++;
                    LowDebug.Log("Driver " + brain + " " + playerName + ":" + id + " passed a loop ender, increasing lap count to " + lap + " (Total laps to do: " + Game.race.laps + ". Remaining laps: " + (Game.race.laps - lap + 1) + ")");
                    // With 3 laps, passing a loop ender raises lap from 3 to 4, which is clamped
                    // back to 3 and marks the finish.
                    if (lap > Game.race.laps)
                    {
                        LowDebug.Log("Driver " + brain + " " + playerName + ":" + id + " finished the race!");
                        lap = Game.race.laps;
                        if (IsGhost)
                        {
                            // Ghosts finish with the track's stored best time and freeze, skipping
                            // the move to the next element.
                            FinishTime = TimeSpan.FromMilliseconds(TrackMaster.trackInfo.BestFinishTime);
                            vehicle.Freeze();
                            return;
                        }
                        else
                        {
                            if (IsLocal) { SoundPlayer.Play("sfx_arrival_cheers", SoundPlayer.EChannelType.SFX, 1f, 1f); }

                            if (IsLocal || IsZombie)
                            {
                                FinishTime = Game.i.GetElapsedTime();
                                LowDebug.Log("Local or zombie driver " + brain + " " + playerName + ":" + id + " setting my own FinishTime by myself as I passed the finishing line.");

                                //Check if the new record announced is good and writeit if yes
                                if (!Game.network.IsExchanging || Game.network.IsMaster)
                                {
                                    WriteIfBestTime(FinishTime.Value);
                                }
                            }
                        }
                    }
                }
                currentTrackElement = currentTrackElement.next;
                // Reaching an element delays the hint by 70 percent of timeBeforeRacingHint (1.05
                // s by default), capped at the current time.
                lastElementChange = Mathf.Min(lastElementChange + timeBeforeRacingHint * .7f, Time.time);
            }
            else if (!IsRemote && currentTrackElement.previous != null && !IsBeingReturned())
            {
                // Off track means farther than the allowed distance, or more than 8 units below
                // the element's corrected position.
                if (distToActualElement > distForLayoutFollowingCheck || currentTrackElement.GetCorrectedPosition().y - vehicle.transform.position.y > 8)
                {
                    outOfTrackTime += Time.deltaTime;

                    if (outOfTrackTime > timeBeforeReplacement)
                    {
                        outOfTrackTime = 0f;
                        LowDebug.Log("Replacing out of track driver " + playerName + ": distance with current is " + distToActualElement + " while distance with next is " + distToNextElement + ". Max distance is " + distForLayoutFollowingCheck + " and vertical shift is " + (currentTrackElement.GetCorrectedPosition().y - vehicle.transform.position.y));
                        ReplaceOnTrackElement(currentTrackElement);
                        if (IsLocal) { Game.network.contentServerClient?.IncrementStat(ContentServerHTTPClient.EStat.REPLACED_COUNT); }
                    }
                }
                else
                {
                    outOfTrackTime = 0f;
                }
            }
            else
            {
                outOfTrackTime = 0f;
            }
        }
    }

    public Race.Advancement GetTrackAdvancement()
    {
        // Requires a spawned vehicle and a current element that has a next element.
        float distanceToNextElement = Vector3.Distance(vehicle.transform.position, currentTrackElement.next.GetNavigationPosition());

        return new Race.Advancement(lap, currentTrackElement.index, distanceToNextElement, FinishTime);
    }

    public void EnableLayoutFollowing(TrackLayoutElement firstElement)
    {
        // Resets to lap 1 and starts layout checks from the given element.
        lap = 1;
        mustFollowLayout = true;
        currentTrackElement = firstElement;
    }

    public void DisableLayoutFollowing()
    {
        mustFollowLayout = false;
    }

    public void Horn()
    {
        if (!IsHorning())
        {
            lastHorn = Time.time;
            vehicle.PlayHorn();
        }
    }

    public Vehicle SpawnCar(Vector3? position = null, bool isFake = false)
    {
        // Sheet lookup by name needs an existing sheet; otherwise sheet is null and reading its
        // prefab fails.
        if (brain == EBrainType.NONE) { sheetName = Game.i.library.sheets[0].name; }//init with default car only if the driver is a local player. If it's zombie, we need to muster the sheet name manually before spawning

        var sheet = Game.i.library.sheets.Find(o => o.name == sheetName);
        var prefab = sheet.vehiclePrefab;
        // This local shadows the field, which is assigned only for non-fake cars further down.
        var vehicle = Instantiate(prefab, position ?? transform.position, transform.rotation).GetComponent<Vehicle>();
        if (!isFake)
        {
            vehicle.externalDriver = this;
        }
        vehicle.sheet = sheet;
        vehicle.SetColors(colors);
        heldPowerUp = null;

        //Random Colors
        if (brain == EBrainType.NONE)
        {
            vehicle.SetRandomColor();
        }


        //Replay
        if (ShouldRecordDemo)
        {
            this.currentDemo = new Demo();
            currentDemo.PrepareDemoRecord(this);
            currentDemo.SetInitialParameters(vehicle.transform);
        }

        if (brain == EBrainType.DEMO_REPLAY)
        {
            // Ghosts move to the Ghost layer, start frozen until DeclareRaceStarting, and replay
            // the track's best-time demo.
            vehicle.gameObject.SetLayerAndChildren(LayerMask.NameToLayer("Ghost"));
            vehicle.Freeze();
            this.currentDemo = TrackMaster.bestTimeDemo;
            this.currentDemo.PrepareDemoPlayback(this, vehicle);
        }

        if (isFake) { vehicle.MakeFake(); }
        else { this.vehicle = vehicle; }

        //Zombie init
        if (!isFake && brain == EBrainType.ZOMBIE)
        {
            // Zombie behaviour is bound to the new car and must be rebuilt after every spawn.
            zombieBehaviour = new ZombieBehaviour(this, vehicle);
            LowDebug.Log("I'm driver " + name + " id " + id + " zombie behaviour " + zombieBehaviour);
        }

        return vehicle;
    }

    public void DestroyCar()
    {
        LowDebug.Log("I'm driver " + Name + " destroying my own car " + vehicle.name);
        Destroy(vehicle.gameObject);
        zombieBehaviour = null;
        vehicle = null;
    }

    public void DeclareRaceFinished(TimeSpan? time)
    {
        // A null time resets the finish and sets lap back to 1.
        if (time != null)
        {
            DeclareRaceFinished((TimeSpan)time);
        }
        else
        {
            FinishTime = null;
            lap = 1;
        }
    }

    public void DeclareRaceFinished(TimeSpan time)
    {
        FinishTime = time;
        if (IsZombie)
        {
            zombieBehaviour.OnFinishRace();
        }
    }

    public void DeclareRaceStarting()
    {
        if (IsZombie)
        {
            zombieBehaviour.OnRaceStart();
        }
        if (IsGhost)
        {
            vehicle.Unfreeze();
        }
    }

    public void ApplyColors() { vehicle?.SetColors(colors); }

    public bool IsBeingReturned()
    {
        // True only while the car is both being returned and paralyzed.
        return vehicle.IsBeingReturned() && vehicle.IsParalyzed();
    }

    public void MakeVehicleFake()
    {
        vehicle.MakeFake();
    }

    public Vector3 GetVelocity()
    {
        return vehicle.Body.velocity;
    }

    public Vector3 GetAngularVelocity()
    {
        return vehicle.Body.angularVelocity;
    }

    public void SetVelocity(Vector3 value)
    {
        vehicle.Body.velocity = value;
    }

    public void SetAngularVelocity(Vector3 value)
    {
        vehicle.Body.angularVelocity = value;
    }

    public void SetSheetName(string sheetName)
    {
        // Matching ignores case but stores the library's own spelling; unknown names fall back to
        // the first sheet.
        if (Game.i.library.sheets.Find(o => o.name.ToLower() == sheetName.ToLower()) != null)
        {
            this.sheetName = Game.i.library.sheets.Find(o => o.name.ToLower() == sheetName.ToLower()).name;
        }
        else
        {
            LowDebug.LogWarning("Could not find a sheetname named " + sheetName + ", gonna take " + Game.i.library.sheets[0].name + " instead");
            this.sheetName = Game.i.library.sheets[0].name;
        }
    }

    public int GetColorCount()
    {
        return vehicle.sheet.colors;
    }

    #region AI
    public void SetZombieInputs(float x, float y)
    {
        zombieInputs = new Vector2(x, y);
    }

    public void OnZombieCollide(Driver otherPlayer)
    {
        // Passes whether a driver was hit and that driver's race position, or 0 when it was
        // something else.
        zombieBehaviour.OnVehicleCollide(otherPlayer != null, otherPlayer == null ? (byte)0 : (byte)Game.race.GetPositionOf(otherPlayer));
    }
    #endregion

    #region AdvanceDemo
    private void AdvanceDemoPlayback()
    {
        // Advance yields the events due by the elapsed race time: car states are queued for
        // catch-up, horns replay, and only rocket activations are triggered again.
        foreach (DemoEvent demoEvent in currentDemo.Advance(Game.i.GetElapsedTime().TotalMilliseconds))
        {
            if (demoEvent is DemoEvents.CarState)
            {
                demoStatesToCatchUp.Add(demoEvent as DemoEvents.CarState);
            }
            else if (demoEvent is DemoEvents.Horn)
            {
                DemoEvents.Horn evt = demoEvent as DemoEvents.Horn;
                if (evt.IsHorning) { Horn(); }
            }
            else if (demoEvent is DemoEvents.PowerUpActivation)
            {
                DemoEvents.PowerUpActivation evt = demoEvent as DemoEvents.PowerUpActivation;
                if (evt.type == PowerUp.EType.ROCKET)
                {
                    TriggerPowerUp(evt.type);
                }
            }
        }
    }
    #endregion

    #region Circular
    private void ComputeDemoCircularMovements()
    {
        // Sign of sin plus 0.5 drives forward whenever sin is above -0.5, about two thirds of each
        // cycle, and backward otherwise.
        float verticalInput = Mathf.Sign(Mathf.Sin(Time.time + vehicle.demoCircularColor1.g * 100) + .5f);
        // Steering scales with the car's horizontal distance from its parent, one tenth of it:
        // local position (30,5,40) gives magnitude 50 and steering 5, with the sign flipping on a
        // doubled-speed sine.
        float horizontalInput = Vector3.Scale(transform.localPosition, Vector3.one - Vector3.up).magnitude / 10 * Mathf.Sign(Mathf.Sin(Time.time * 2 + demoCircularSeed));
        zombieInputs = new Vector2(horizontalInput, verticalInput);
        // A demo car that falls below its parent's height is returned 12 units above the parent.
        if (vehicleTransform.localPosition.y < 0)
        {
            vehicle.Return(transform.parent.position + Vector3.up * 12, 0f);
        }
    }
    #endregion

    private void ComputeZombieBehavior()
    {
        zombieBehaviour.Compute();
    }

    public override string ToString()
    {
        return brain + " " + name + ":" + id;
    }

    public Tuple<float, float> GetSpeed()
    {
        // First item is the body's velocity magnitude; second is the vehicle's own speed amount.
        return new Tuple<float, float>(vehicle.Body.velocity.magnitude, vehicle.GetSpeedAmount());
    }
}
