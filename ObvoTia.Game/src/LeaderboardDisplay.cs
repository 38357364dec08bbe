/*
 * Fills the display lines from the current track's leaderboard records, or hides all of them.
 */
using ObvoTia.Shared;
using UnityEngine;

public class LeaderboardDisplay : MonoBehaviour
{
    public LeaderboardDisplayLine[] leaderboardLines;

    public void ShowAndRefresh()
    {
        for (byte i = 0; i < TrackMaster.trackInfo.leaderboard.Length; i++)
        {
            TrackInfo.Record record = TrackMaster.trackInfo.leaderboard[i];

            if (record.IsEmpty)
            {
                // Positions are one-based, so record 0 is shown as position 1.
                leaderboardLines[i].ShowEmpty((byte)(i + 1));
            }
            else
            {
                // A row is highlighted when its time equals the local player's finish time in
                // milliseconds.
                leaderboardLines[i].Show((byte)(i + 1), record.ScoreHolder, record.FinishTime, record.FinishTime == Game.i.localPlayer.FinishTime.Value.TotalMilliseconds);
            }
        }
    }

    public void Hide()
    {
        for (byte i = 0; i < leaderboardLines.Length; i++)
        {
            leaderboardLines[i].Hide();
        }
    }
}
