using System.Collections.Generic;

namespace ObvoTia.Shared
{
    /// <summary>
    /// A whole track as TrackDecoder writes and reads it.
    /// </summary>
    public class SerializationReadyTrack
    {
        public TrackInfo trackInfo;
        public List<TrackElement> trackElements = new List<TrackElement>();
        public List<CustomTrackElement> customTrackElements = new List<CustomTrackElement>();
        /// <summary>
        /// The best time's demo as the game encrypted it; null when there is none.
        /// </summary>
        public byte[] encryptedDemo;
    }
}
