/*
 * Checks the track file format through TrackDecoder: a track written behind PNG bytes reads back
 * whole, and the protection flag is changed within the same bytes. It also checks that short or
 * unrelated input throws DecodingErrorException, and that TrackInfo.AddRecord keeps its
 * leaderboard sorted.
 */
using System;
using System.Linq;
using System.Text;
using ObvoTia.Shared;
using Xunit;

namespace Shared.Tests
{
    public class TrackDecoderTests
    {
        [Fact]
        public void TrackWrittenBehindPngReadsBackWhole()
        {
            SerializationReadyTrack track = Tracks.Make();
            byte[] file = TrackDecoder.SerializeTrack(Tracks.Png, track);

            // The file starts with the PNG bytes unchanged, so it remains an image.
            Assert.Equal(Tracks.Png, file.Take(Tracks.Png.Length));
            SerializationReadyTrack read = TrackDecoder.DeserializeTrack(file);
            // The same fields are checked from a full decode and from a headers-only parse.
            foreach (TrackInfo info in new[] { read.trackInfo, TrackDecoder.ParseHeaders(file) })
            {
                Assert.Equal(("Loop", "Ana", (byte)11, track.trackInfo.id, "ABCD"), (info.trackName, info.author, info.version, info.id, info.onlineID));
                Assert.Equal((track.trackInfo.createTime, TrackInfo.EValidity.VALID, true), (info.createTime, info.validity, info.containsCustomTrackparts));
                Assert.Equal((TrackInfo.ELightSettingType.NIGHT, TrackInfo.EEnvironmentType.Ice, (byte)3), (info.lightSetting, info.environment, info.rotation));
                Assert.Equal(track.trackInfo.leaderboard, info.leaderboard);
                // Two records were added, so two scores are non-empty, and the faster time, 59500,
                // holds first place.
                Assert.Equal(("Ana", 59500.0, 2), (info.BestScoreHolder, info.BestFinishTime, info.GetNonEmptyScoresCount()));
            }
            // Of the 1024 cells written, only the one non-empty element comes back.
            TrackElement element = Assert.Single(read.trackElements);
            Assert.Equal((0x1A, 1, 2, 0, 5), (element.id, element.rotation, element.x, element.y, element.z));
            CustomTrackElement custom = Assert.Single(read.customTrackElements);
            Assert.Equal(("mod.ramp", 2, 7, 1, 3), (custom.id, custom.rotation, custom.x, custom.y, custom.z));
            Assert.Equal(track.encryptedDemo, read.encryptedDemo);
        }

        [Fact]
        public void SetTrackProtectionChangesTheFlagInPlace()
        {
            byte[] file = TrackDecoder.SerializeTrack(Tracks.Png, Tracks.Make());
            int length = file.Length;

            // The flag is written into the array passed in, which keeps its length, as the last
            // assertion checks.
            TrackDecoder.SetTrackProtection(file, true);
            Assert.True(TrackDecoder.ParseHeaders(file).isProtected);
            TrackDecoder.SetTrackProtection(file, false);
            Assert.False(TrackDecoder.DeserializeTrack(file).trackInfo.isProtected);
            Assert.Equal(length, file.Length);
        }

        [Fact]
        public void CutOrForeignBytesGiveDecodingError()
        {
            byte[] file = TrackDecoder.SerializeTrack(Tracks.Png, Tracks.Make());

            Assert.Throws<TrackDecoder.DecodingErrorException>(() => TrackDecoder.ParseHeaders(Encoding.ASCII.GetBytes("not a track")));
            // PNG bytes alone, or the PNG plus 30 bytes, are not enough for the headers.
            Assert.Throws<TrackDecoder.DecodingErrorException>(() => TrackDecoder.ParseHeaders(Tracks.Png));
            Assert.Throws<TrackDecoder.DecodingErrorException>(() => TrackDecoder.ParseHeaders(file.Take(Tracks.Png.Length + 30).ToArray()));
            // A file one byte short fails the full decode.
            Assert.Throws<TrackDecoder.DecodingErrorException>(() => TrackDecoder.DeserializeTrack(file.Take(file.Length - 1).ToArray()));
        }

        [Fact]
        public void AddRecordPushesSlowerRanksDown()
        {
            TrackInfo info = new TrackInfo();
            // Fills every leaderboard slot with times of 1000, 2000, 3000 and so on.
            for (int i = 1; i <= info.leaderboard.Length; i++)
                info.AddRecord(new TrackInfo.Record(i * 1000, "P" + i));

            // 2500 falls between 2000 and 3000, so it takes index 2.
            Assert.Equal(2, info.AddRecord(new TrackInfo.Record(2500, "New")));
            Assert.Equal(new[] { "P1", "P2", "New", "P3" }, info.leaderboard.Take(4).Select(o => o.ScoreHolder));
            // The slowest record drops off the end, so the last place holds the next-to-last
            // original record.
            Assert.Equal("P" + (info.leaderboard.Length - 1), info.leaderboard.Last().ScoreHolder);
        }
    }
}
