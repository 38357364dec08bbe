/*
 * Builds the sample track shared by the decoder and inspector tests. Make fills a 16 × 4 × 16 grid
 * with empty cells except one regular element and one custom element, adds two leaderboard records
 * and a four-byte demo, and gives each call a new Guid. Png holds the image bytes that
 * serialization writes in front of the track.
 */
using System;
using System.Collections.Generic;
using ObvoTia.Shared;

namespace Shared.Tests
{
    /// <summary>
    /// Builds a track the way TrackMaster.Serialize does: one element per grid cell (id 0 or ""
    /// for empty cells), a leaderboard and a demo, behind a 2x2 PNG.
    /// </summary>
    static class Tracks
    {
        /// <summary>
        /// The tests compare these bytes against the start of each serialized file.
        /// </summary>
        public static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAIAAAD91JpzAAAAEElEQVR4nGP4zwAE/yH4PwAZ9AP92322DQAAAABJRU5ErkJggg==");

        public static SerializationReadyTrack Make()
        {
            TrackInfo info = new TrackInfo
            {
                trackName = "Loop",
                author = "Ana",
                version = 11,
                id = Guid.NewGuid(),
                onlineID = "ABCD",
                createTime = new DateTime(2024, 5, 6, 7, 8, 9),
                validity = TrackInfo.EValidity.VALID,
                containsCustomTrackparts = true,
                lightSetting = TrackInfo.ELightSettingType.NIGHT,
                environment = TrackInfo.EEnvironmentType.Ice,
                rotation = 3
            };
            // The slower record is added first, so the faster one must move ahead of it.
            info.AddRecord(new TrackInfo.Record(61000, "Bob"));
            info.AddRecord(new TrackInfo.Record(59500, "Ana"));

            // A short demo, compared byte for byte after the file is read back.
            SerializationReadyTrack track = new SerializationReadyTrack { trackInfo = info, encryptedDemo = new byte[] { 9, 8, 7, 6 } };
            for (int x = 0; x < 16; x++)
                for (int y = 0; y < 4; y++)
                    for (int z = 0; z < 16; z++)
                    {
                        // Only the cell at x=2, y=0, z=5 has a non-zero id, rotated by 1.
                        track.trackElements.Add(x == 2 && y == 0 && z == 5 ? new TrackElement(0x1A, 1, x, y, z) : new TrackElement(0, 0, x, y, z));
                        // Only the cell at x=7, y=1, z=3 has a custom id; every other cell gets
                        // string.Empty.
                        track.customTrackElements.Add(x == 7 && y == 1 && z == 3 ? new CustomTrackElement("mod.ramp", 2, x, y, z) : new CustomTrackElement(string.Empty, 0, x, y, z));
                    }
            return track;
        }
    }
}
