/*
 * Shows the race standings as one text row per driver, plus a best-time line for the track. These
 * refresh every frame while in a game with a valid track and are hidden otherwise. Rows are cloned
 * from a template, remembered in indicators and parked in indicatorsPool when unused.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TMPro;
using DG.Tweening;

public class PlayersPositionIndicator : MonoBehaviour
{
    public TextMeshProUGUI bestTime;
    public TextMeshProUGUI playerPositionExample;
    private List<TextMeshProUGUI> indicators = new List<TextMeshProUGUI>();
    private Queue<TextMeshProUGUI> indicatorsPool = new Queue<TextMeshProUGUI>();

    void Start()
    {
        Initialize();
    }

    void Update()
    {
        if (Game.i.isInGame && TrackMaster.isValid)
        {
            Refresh();
        }
        else
        {
            foreach (TextMeshProUGUI indicator in indicators)
            {
                DisableIndicator(indicator);
            }
            bestTime.enabled = false;
        }
    }

    private void Initialize()
    {
        bestTime.enabled = false;
        Refresh();
    }

    private void DisableIndicator(TextMeshProUGUI indicator)
    {
        // A row already in the pool is not queued again.
        if (indicatorsPool.Contains(indicator))
        {
            return;
        }
        indicatorsPool.Enqueue(indicator);
        indicator.gameObject.SetActive(false);
    }

    private TextMeshProUGUI GetIndicator()
    {
        if (indicatorsPool.Count > 0)
        {
            TextMeshProUGUI pooled = indicatorsPool.Dequeue();
            pooled.gameObject.SetActive(true);
            return pooled;
        }

        TextMeshProUGUI indicator = Instantiate(playerPositionExample, playerPositionExample.transform.parent).GetComponent<TextMeshProUGUI>();
        indicator.gameObject.SetActive(true);

        indicators.Add(indicator);
        return indicator;
    }

    private void Refresh()
    {
        // Each refresh takes a row per driver from the pool or clones a new one, then pools every
        // known row not used this time. Rows shown last frame are not in the pool yet, so with N
        // drivers two sets of rows alternate and the clones settle at 2N.
        IReadOnlyList<Driver> allPlayersByPosition = Game.race.GetAllPositions();
        List<TextMeshProUGUI> usedIndicators = new List<TextMeshProUGUI>();

        for (int i = 0; i < allPlayersByPosition.Count; i++)
        {
            Driver player = allPlayersByPosition[i];

            TextMeshProUGUI indicator = GetIndicator();
            usedIndicators.Add(indicator);
            // Sibling index i + 1 orders rows by race position after whatever sits first under the
            // parent.
            indicator.transform.SetSiblingIndex(i + 1);

            if (Game.i.debugRacePositions)
            {
                // Debug mode prints the driver object and its track advancement instead of a name.
                indicator.text = (i + 1).ToString() + ". " + player + " " + player.GetTrackAdvancement();
            }
            else
            {
                // A finished driver shows their finish time, the local driver shows the running
                // time once the race is at GO, and other drivers show no time.
                indicator.text = (i + 1).ToString() + ". " +
                    player.playerName + " " +
                    (player.hasFinishedRace ?
                        "[" + player.FinishTime.Value.ToFinishTimeString() + "]"
                        : player.IsLocal && Game.race.raceStep == Race.ERaceStep.GO ?
                        "[" + Game.i.GetElapsedTime().ToFinishTimeString() + "]"
                        : "");
            }
        }

        indicators.FindAll(o => !usedIndicators.Contains(o)).ForEach(o => DisableIndicator(o));

        // The best-time line appears only when the track has a named best-score holder. The stored
        // time is in milliseconds.
        if (Game.i.isInGame && TrackMaster.trackInfo.BestScoreHolder != string.Empty)
        {
            bestTime.text = string.Format("{0} [{1}]", TrackMaster.trackInfo.BestScoreHolder, System.TimeSpan.FromMilliseconds(TrackMaster.trackInfo.BestFinishTime).ToFinishTimeString());
            bestTime.enabled = true;
        }
        else
        {
            bestTime.enabled = false;
            bestTime.text = string.Empty;
        }
    }
}
