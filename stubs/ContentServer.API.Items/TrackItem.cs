// Stand-in for the maker's ContentServer.API.Items library (not served by any registry): the track
// record that the content server sends as JSON and the game's ContentServerHTTPClient reads back
// with Newtonsoft.Json (get_tracks, get_track_by_id).
using System;

namespace ContentServer.API.Items {
    public class TrackItem {
        /// <summary>The share code: four letters A to I.</summary>
        public string id;
        /// <summary>The whole track file (PNG followed by the track data), Base64 in JSON.</summary>
        public byte[] data;
        public DateTime creation;
    }
}
