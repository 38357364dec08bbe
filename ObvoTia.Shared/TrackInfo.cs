using System;

namespace ObvoTia.Shared
{
    /// <summary>
    /// The track's headers: everything TrackDecoder.ParseHeaders reads without the parts.
    /// </summary>
    public class TrackInfo
    {
        public const byte LEADERBOARD_SIZE = 10;

        public enum EValidity : byte
        {
            NotComputed = 0,
            VALID = 1,
            DECODING_ERROR = 2
        }

        public enum ELightSettingType : byte
        {
            DAY = 0,
            NOON = 1,
            NIGHT = 2
        }

        public enum EEnvironmentType : byte
        {
            City = 0,
            Desert = 1,
            Ice = 2
        }

        /// <summary>
        /// A leaderboard entry; the default value is an empty rank.
        /// </summary>
        public struct Record
        {
            public double FinishTime;
            public string ScoreHolder;

            public bool IsEmpty => ScoreHolder == null;

            public Record(double finishTime, string scoreHolder)
            {
                FinishTime = finishTime;
                ScoreHolder = scoreHolder;
            }
        }

        public string trackName = string.Empty;
        public string author = string.Empty;
        public byte version;
        public Guid id;
        public string onlineID = string.Empty;
        public bool isProtected;
        public DateTime createTime;
        public EValidity validity = EValidity.NotComputed;
        public bool containsCustomTrackparts;
        public ELightSettingType lightSetting;
        public EEnvironmentType environment;
        public byte rotation;

        /// <summary>
        /// Best first; empty ranks come last.
        /// </summary>
        public Record[] leaderboard = new Record[LEADERBOARD_SIZE];

        public string BestScoreHolder => leaderboard[0].IsEmpty ? string.Empty : leaderboard[0].ScoreHolder;
        public double BestFinishTime => leaderboard[0].FinishTime;

        public void ClearLeaderboard()
        {
            leaderboard = new Record[LEADERBOARD_SIZE];
        }

        /// <summary>
        /// Inserts the record before the first empty or slower rank, pushing the later ranks down
        /// and dropping the last one. Returns the rank reached (0 is the best).
        /// </summary>
        public byte AddRecord(Record record)
        {
            byte rank = 0;
            while (rank < leaderboard.Length && !leaderboard[rank].IsEmpty && leaderboard[rank].FinishTime <= record.FinishTime)
            {
                rank++;
            }

            if (rank < leaderboard.Length)
            {
                Array.Copy(leaderboard, rank, leaderboard, rank + 1, leaderboard.Length - rank - 1);
                leaderboard[rank] = record;
            }

            return rank;
        }

        public int GetNonEmptyScoresCount()
        {
            int count = 0;
            foreach (Record record in leaderboard)
            {
                if (!record.IsEmpty)
                {
                    count++;
                }
            }

            return count;
        }
    }
}
