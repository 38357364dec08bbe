/*
 * Runs the race flow. PrepareRace resets positions and fires OnRacePreparing. StartCountDown
 * counts down from 3, then sets GO and tells each driver the race is starting. While in GO, Update
 * recomputes positions every frame when offline or when master. Once every player has finished or
 * is a ghost, the post-race sequence starts. A change in positions raises OnRacePositionsChanged,
 * which this component also uses to broadcast positions when it is master; other clients receive
 * them through SetRacePositions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Race : MonoBehaviour
{
    public enum ERaceStep
    {
        COUNTDOWN,
        GO,
        POST_RACE
    }

    /// <summary>
    /// Moves COUNTDOWN → GO → POST_RACE; PrepareRace sets it back to COUNTDOWN.
    /// </summary>
    public ERaceStep raceStep = ERaceStep.COUNTDOWN;
    public DateTime startTime;

    private List<Driver> orderedPlayers = new List<Driver>();

    public event Action OnRaceFinished;
    public event Action OnRacePreparing;
    public event Action OnRacePositionsChanged;

    private readonly int maxCountDown = 3;
    private Coroutine countdownRoutine;

    private const byte MAX_LAP_COUNT = 3;

    // track length is divided by this value to determine the number of laps
    private const float LAYOUT_LAP_LIMIT = 40;

    public int laps
    {
        get
        {
            if (!TrackMaster.isValid) return MAX_LAP_COUNT;
            // Removes one lap per full 40 layout elements, clamped to the range 1–3. For example,
            // length 85 gives 3 − 2 = 1, length 30 gives 3, and an invalid track gives 3.
            return Mathf.Clamp(MAX_LAP_COUNT - Mathf.FloorToInt(TrackMaster.trackLayout.Length / LAYOUT_LAP_LIMIT), 1, MAX_LAP_COUNT);
        }
    }

    public bool isFinishedForEveryone
    {
        get
        {
            // Ghosts count as finished, and with no players at all the counts are 0 == 0, so this
            // is true.
            return Game.i.Players.FindAll(o => o.IsGhost || o.hasFinishedRace).Count == Game.i.Players.Count;
        }
    }

    public int countdown
    {
        get;
        private set;
    }

    private void Start()
    {
        OnRacePositionsChanged += SendUpdatedPositions;
    }

    private void OnDestroy()
    {
        OnRacePositionsChanged -= SendUpdatedPositions;
    }

    void Update()
    {
        if (raceStep == ERaceStep.GO && Game.i.isInGame && TrackMaster.isValid)
        {
            // only host has the responsability to update the race order
            bool updateRacePositionRequiredAuthority = !Game.network.IsExchanging || Game.network.IsMaster;
            if (updateRacePositionRequiredAuthority)
            {
                UpdatePositions();
            }
        }

        // StartPostRace sets POST_RACE before its first yield, so this condition starts the
        // coroutine only once.
        if (isFinishedForEveryone && raceStep != ERaceStep.POST_RACE)
        {
            StartCoroutine(StartPostRace());
        }
    }

    private void SendUpdatedPositions()
    {
        if (Game.network.IsMaster)
        {
            LowDebug.Log("Sending updated race positions: " + string.Join(" => ", orderedPlayers.Select(o => o.id)));
            Game.network.SendRacePositions(orderedPlayers.AsReadOnly());
        }
    }

    private IEnumerator StartPostRace()
    {
        raceStep = ERaceStep.POST_RACE;
        Game.i.DestroyGhostPlayers();

        yield return new WaitForSeconds(2);

        if (Game.i.isInGame)
        {
            if (Game.i.isTestingTrack)
            {
                Game.i.StopTestingTrack();
                yield break;
            }

            // if I'm the master, pick the next track to be race into
            if (Game.network.IsMaster)
            {
                // Clears the current track, then refreshes the track list asynchronously. The
                // callback picks a new track and raises OnRaceFinished only if this client is
                // still master and no downloaded track is set.
                Game.party.SetTrack(null);
                Disk.UpdateTrackList(Game.network.isLoggedIn, () =>
                {
                    if (Game.network.IsMaster && Game.network.downloadedMemoryTrack == null)
                    {
                        Game.party.SetTrack(Game.party.PickRandomValidTrack(Disk.tracks));
                        OnRaceFinished?.Invoke();
                    }
                });
            }
            else
            {
                // Non-master clients raise the event immediately and wait for the master's track
                // choice.
                OnRaceFinished?.Invoke();
            }
        }
        yield break;
    }

    public void PrepareRace()
    {
        // Cleared so the first UpdatePositions call sees an empty snapshot and reports a change.
        orderedPlayers.Clear();

        raceStep = ERaceStep.COUNTDOWN;
        LowDebug.Log("Preparing race and firing OnRacePreparing events...");
        OnRacePreparing?.Invoke();
    }

    public void StartCountDown()
    {
        // Restarting stops any running countdown, so two countdowns never run at once.
        if (countdownRoutine != null) StopCoroutine(countdownRoutine);
        countdownRoutine = StartCoroutine(CountDown());
    }

    private IEnumerator CountDown()
    {
        countdown = maxCountDown;

        while (countdown > 0)
        {
            LowDebug.Log("Countdown before the race start: " + countdown);
            yield return new WaitForSeconds(1);
            countdown--;
            // Leaving the game mid-countdown ends the coroutine without reaching GO. Otherwise GO
            // comes about 3 s after the call.
            if (!Game.i.isInGame) yield break;
        }

        LowDebug.Log("GO! Countdown finished, starting game!");
        raceStep = ERaceStep.GO;
        startTime = DateTime.Now;

        // the race truly start
        foreach (var drv in Game.i.Players)
        {
            drv.DeclareRaceStarting();
        }

        if (Game.network.IsMaster)
        {
            // broadcast the initial player positions
            Game.network.SendRacePositions(orderedPlayers.AsReadOnly());
        }
    }

    public void UpdatePositions()
    {
        // Snapshot of the previous order, used to detect a change.
        Driver[] previousPositions = new Driver[orderedPlayers.Count];
        orderedPlayers.CopyTo(previousPositions);

        orderedPlayers.Clear();

        var unOrderedPlayers = new List<Tuple<Driver, Advancement>>();
        foreach (var drv in Game.i.Players)
        {
            if (drv.IsGhost)
            {
                continue;
            }

            unOrderedPlayers.Add(new Tuple<Driver, Advancement>(drv, drv.GetTrackAdvancement()));
        }

        // The sort goes ascending, then Reverse flips it. The result puts finished drivers first,
        // earliest finish first; unfinished drivers have +infinity and come after. Ties are broken
        // by higher lap, then higher element index, then smaller distance to next. For example,
        // finishes at 30 s and 35 s and an unfinished lap-2 driver are ordered 30, 35, lap-2.
        unOrderedPlayers = unOrderedPlayers.OrderBy(o => -o.Item2.finishTime)
                                           .ThenBy(o => o.Item2.lap)
                                           .ThenBy(o => o.Item2.trackElementIndex)
                                           .ThenBy(o => -o.Item2.distanceWithNext)
                                           .Reverse()
                                           .ToList();

        foreach (var drv in unOrderedPlayers)
        {
            orderedPlayers.Add(drv.Item1);
        }

        bool positionChanged = false;

        for (int r = 0; r < orderedPlayers.Count; r++)
        {
            // A different count, or a different id at any rank, counts as a change. An empty
            // snapshot also counts as one when any driver is ranked.
            if (previousPositions.Length == 0 || orderedPlayers.Count != previousPositions.Length || orderedPlayers[r].id != previousPositions[r].id)
            {
                positionChanged = true;
                break;
            }
        }

        if (positionChanged)
        {
            OnRacePositionsChanged?.Invoke();
        }
    }

    public void SetRacePositions(IEnumerable<byte> positions)
    {
        // Ids are mapped to drivers with GetPlayer, keeping the received order.
        orderedPlayers = positions.Select(o => Game.i.GetPlayer(o)).ToList();
        OnRacePositionsChanged?.Invoke();
    }

    public int GetLocalPosition()
    {
        return GetPositionOf(Game.i.localPlayer);
    }

    public int GetPositionOf(byte drvId)
    {
        return GetPositionOf(Game.i.GetPlayer(drvId));
    }

    public int GetPositionOf(Driver drv)
    {
        // 1-based rank, or 0 when the driver is absent, such as a ghost or before any positions
        // exist.
        return orderedPlayers.FindIndex(o => o == drv) + 1;
    }

    public IReadOnlyList<Driver> GetAllPositions()
    {
        return orderedPlayers.AsReadOnly();
    }

    public class Advancement
    {
        public double finishTime;
        public int lap;
        public int trackElementIndex;
        public float distanceWithNext;

        public Advancement(int lap, int tei, float distanceWithNext, TimeSpan? finishTime)
        {
            // Unfinished drivers get +infinity, so they sort after every finish time.
            this.finishTime = finishTime != null ? finishTime.Value.TotalSeconds : double.PositiveInfinity;
            this.lap = lap;
            trackElementIndex = tei;
            this.distanceWithNext = distanceWithNext;
        }

        public long Sum()
        {
            // For example, distance 3.4 rounds to 3, so lap 2 at element 15 contributes 2000 + 15
            // − 3 = 2012, to which the finish time × 100000 is added.
            return -Mathf.RoundToInt(distanceWithNext) + trackElementIndex + lap * 1000 + Mathf.FloorToInt(Convert.ToSingle(finishTime) * 100000);
        }

        public override string ToString()
        {
            return $"FINISHED: {finishTime} | LAP: {lap} | TEI: {trackElementIndex} | DIS: {distanceWithNext}";
        }
    }
}
