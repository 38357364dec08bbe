/*
 * Loads a track file, decodes it and exposes its contents for display as label/value lists and
 * position grids. The constructor reads the whole file into memory and hands the bytes to
 * TrackDecoder. It then fills the file list, the track list and the grids from the decoded track,
 * so each of those steps depends on the track being set first. The same raw bytes are returned
 * unchanged by Screenshot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ObvoTia.Shared;

namespace ObvoTia.TrackInspector
{
    public class Inspector
    {
        #region Member
        /// <summary>
        /// Both grids are indexed [y][x][z], with y in 0..3 and x and z in 0..15. Elements whose
        /// coordinates fall outside that range are not placed in any cell.
        /// </summary>
        public TrackElement[][][] trackGrid;
        public CustomTrackElement[][][] customTrackGrid;
        public byte[] Screenshot {
            get { return rawBytes; }
        }
        public bool containsCustomTrackParts {
            get {
                return TrackInfo.containsCustomTrackparts;
            }
        }

        private FileInfo file;
        private SerializationReadyTrack track;
        private byte[] rawBytes;
        private TrackInfo TrackInfo {
            get { return track.trackInfo; }
        }
        #endregion

        #region KEY_VALUE_LISTS
        /// <summary>
        /// Each entry is a label paired with a boxed value, kept in the order it was added.
        /// </summary>
        public List<(string, object)> fileInfos = new List<(string, object)>();
        public List<(string, object)> trackInfos = new List<(string, object)>();

        #endregion

        #region Constructor
        public Inspector (string filename) {
            file = new FileInfo( filename );
            rawBytes = File.ReadAllBytes( filename );
            track = TrackDecoder.DeserializeTrack( rawBytes );
            PopulateFileInfos();
            PopulateTrackInfos();
            GenerateGrids();
        }
        #endregion
        #region PopFunc
        private void PopulateFileInfos () {
            fileInfos.Add( ("Name", file.Name) );
            // Length is in bytes, divided by 1000 and formatted with no decimals, so 1,234,567
            // bytes becomes "1,235" under a culture that uses commas as group separators.
            fileInfos.Add( ("Size", (file.Length / 1000F).ToString("n0")) );
            fileInfos.Add( ("Directory", file.DirectoryName) );
            fileInfos.Add( ("Modified", file.LastWriteTime) );
        }
        private void PopulateTrackInfos () {
            // Entries keyed "_SEP" carry a section title as their value and split the list into
            // four groups.
            trackInfos.Add( ("_SEP", "Metadata") );
            trackInfos.Add( ("Name", TrackInfo.trackName) );
            trackInfos.Add( ("Author", TrackInfo.author) );
            trackInfos.Add( ("Version", TrackInfo.version) );
            trackInfos.Add( ("Guid", TrackInfo.id) );
            trackInfos.Add( ("Online ID", TrackInfo.onlineID) );
            trackInfos.Add( ("Protection", TrackInfo.isProtected) );
            trackInfos.Add( ("CreateTime", TrackInfo.createTime) );

            trackInfos.Add( ("_SEP", "Trackparts") );
            trackInfos.Add( ("Validity", TrackInfo.validity) );
            trackInfos.Add( ("Track Elements", track.trackElements.Count) );
            trackInfos.Add( ("Contains custom TP", TrackInfo.containsCustomTrackparts) );
            trackInfos.Add( ("Custom Track Elements", track.customTrackElements.Count) );

            trackInfos.Add( ("_SEP", "Environment") );
            trackInfos.Add( ("TOD", TrackInfo.lightSetting) );
            trackInfos.Add( ("Environment", TrackInfo.environment) );
            trackInfos.Add( ("Rotation", TrackInfo.rotation) );


            trackInfos.Add( ("_SEP", "Score") );
            trackInfos.Add( ("Best time", TrackInfo.BestFinishTime) );
            trackInfos.Add( ("Score holder", TrackInfo.BestScoreHolder) );
            // A track without a demo shows "NONE" rather than a length.
            trackInfos.Add( ("Demo Length", track.encryptedDemo == null ? "NONE" : track.encryptedDemo.Length.ToString()) );
            trackInfos.Add( ("Leaderboard length", TrackInfo.leaderboard.Length) );
            // Labels count from 1, so slot 0 becomes "1) holder". Empty slots show "EMPTY" in
            // place of a time.
            for (byte n = 0; n < TrackInfo.leaderboard.Length; n++) {
                trackInfos.Add( (Convert.ToString(n+1) + ") " + TrackInfo.leaderboard[n].ScoreHolder, TrackInfo.leaderboard[n].IsEmpty ? "EMPTY" : TrackInfo.leaderboard[n].FinishTime.ToString()) );
            }
        }
        /// <summary>
        /// Each of the 4×16×16 = 1024 cells searches both element lists in full, so the cost grows
        /// with the number of elements.
        /// </summary>
        private void GenerateGrids () {
            trackGrid = new TrackElement[4][][];
            customTrackGrid = new CustomTrackElement[4][][];
            for (int y = 0; y < 4; y++) {
                trackGrid[y] = new TrackElement[16][];
                customTrackGrid[y] = new CustomTrackElement[16][];
                for (int x = 0; x < 16; x++) {
                    trackGrid[y][x] = new TrackElement[16];
                    customTrackGrid[y][x] = new CustomTrackElement[16];
                    for (int z = 0; z < 16; z++) {
                        // Find keeps only the first element at a position and yields the type's
                        // default when no element matches.
                        trackGrid[y][x][z] = track.trackElements.Find(o => o.y == y && o.x == x && o.z == z);
                        customTrackGrid[y][x][z] = track.customTrackElements.Find(o => o.y == y && o.x == x && o.z == z);
                    }
                }
            }
        }

        #endregion
    }
}
