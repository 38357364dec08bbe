/*
 * Writes a track from Tracks.Make behind its PNG to a uniquely named temporary file, opens an
 * Inspector on that path, and checks the file info, track info, grids and screenshot it exposes.
 * The file is deleted in finally, even when an assertion fails.
 */
using System.Drawing;
using System.IO;
using ObvoTia.Shared;
using ObvoTia.TrackInspector;
using Xunit;

namespace Shared.Tests
{
    public class InspectorTests
    {
        [Fact]
        public void InspectorShowsTheInfosPictureAndGridsOfAGameTrack()
        {
            string path = Path.Combine(Path.GetTempPath(), "inspector_test_" + System.Guid.NewGuid() + ".PNG");
            File.WriteAllBytes(path, TrackDecoder.SerializeTrack(Tracks.Png, Tracks.Make()));
            try
            {
                Inspector inspector = new Inspector(path);

                Assert.Contains(("Name", (object)Path.GetFileName(path)), inspector.fileInfos);
                // Counts only non-empty cells: of the 1024 elements, only one has a non-zero id.
                Assert.Contains(("Track Elements", (object)1), inspector.trackInfos);
                // Ranks are listed by time, so the 59500 record is first even though it was added
                // second.
                Assert.Contains(("1) Ana", (object)"59500"), inspector.trackInfos);
                Assert.Contains(("3) ", (object)"EMPTY"), inspector.trackInfos);
                // Grids are indexed [y][x][z]: the element built at x=2, y=0, z=5 is at [0][2][5],
                // and the cell beside it is null.
                Assert.Equal(0x1A, inspector.trackGrid[0][2][5].id);
                Assert.Null(inspector.trackGrid[0][2][6]);
                // The custom element at x=7, y=1, z=3 sits at [1][7][3].
                Assert.Equal("mod.ramp", inspector.customTrackGrid[1][7][3].id);
                Assert.Null(inspector.customTrackGrid[0][2][5]);
                Assert.True(inspector.containsCustomTrackParts);
                using (Image screenshot = Image.FromStream(new MemoryStream(inspector.Screenshot)))
                    Assert.Equal(new Size(2, 2), screenshot.Size);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
