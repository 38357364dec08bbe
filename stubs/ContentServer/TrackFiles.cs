// Stand-in for the game's content server (the maker's HTTP API that ContentServerHTTPClient calls;
// it is not part of this repository): reading uploaded track files and writing the share code into
// them, with the game's own track format (ObvoTia.Shared.TrackDecoder).
using System;
using ObvoTia.Shared;

namespace ContentServer {
    public static class TrackFiles {
        /// <summary>
        /// Reads an uploaded track file whole. Returns null when it is a finishable track of the
        /// current version, else the error the game's client shows (DECODING_ERROR, VERSION_MISMATCH,
        /// UNFINISHABLE). The file splits into its PNG screenshot and its track.
        /// </summary>
        public static string Read(byte[] data, out SerializationReadyTrack track, out byte[] png) {
            png = null;
            try {
                track = TrackDecoder.DeserializeTrack(data);
            } catch (TrackDecoder.DecodingErrorException) {
                track = null;
                return "DECODING_ERROR";
            }

            if (track.trackInfo.version != TrackDecoder.VERSION) return "VERSION_MISMATCH";
            if (track.trackInfo.validity != TrackInfo.EValidity.VALID) return "UNFINISHABLE";

            // The file is the PNG followed by the track as SerializeTrack writes it.
            int trackLength = TrackDecoder.SerializeTrack(new byte[0], track).Length;
            if (trackLength > data.Length) return "DECODING_ERROR";
            png = new byte[data.Length - trackLength];
            Array.Copy(data, png, png.Length);

            try {
                TrackDecoder.ParseHeaders(TrackDecoder.SerializeTrack(png, track));
            } catch (TrackDecoder.DecodingErrorException) {
                return "DECODING_ERROR";
            }
            return null;
        }

        /// <summary>
        /// The track file with its onlineID set to the share code, as the game reads it back.
        /// </summary>
        public static byte[] WithOnlineID(byte[] png, SerializationReadyTrack track, string code) {
            track.trackInfo.onlineID = code;
            return TrackDecoder.SerializeTrack(png, track);
        }
    }
}
