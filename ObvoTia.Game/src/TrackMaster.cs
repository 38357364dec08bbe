/*
 * Holds one race track in memory: a 16×16 grid, four layers high, of placed TrackPart objects, a
 * navigation-wall flag for each column, and a stack of pierceable blocks whose bottom layer is the
 * ground, plus the TrackInfo metadata and an optional best-time demo. Editing code places and
 * removes parts through WriteInGrid and RemoveFromGrid, which keep the three grids and the part
 * count in step. Serialize turns the grid into dense per-cell records plus an encrypted demo, and
 * LoadFrom rebuilds the scene from such bytes by clearing, re-initializing, instantiating prefabs
 * and writing them back. CheckTrackValidity then follows connections from the arrival part to set
 * validity and trackLayout. Initialize must run before any grid access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Broadcast.Shared;
using DalnoVo.Cryptography;
using DalnoVo.Cryptography.HashAlgorithms;
using ObvoTia.Shared;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class TrackMaster
{
    /// <summary>
    /// World units covered by one grid cell along X and along Z.
    /// </summary>
    public const int GRID_GROUND_UNIT = 10;
    /// <summary>
    /// World units covered by one stack layer along Y. GridToWorldPosition multiplies the layer
    /// index by this value.
    /// </summary>
    public const int GRID_UPWARDS_UNIT = 4;

    public static byte GRID_SIZE_X => 16;
    public static byte GRID_SIZE_Z => 16;
    /// <summary>
    /// Number of Y layers in trackGrid. pierceableBlocks has one more layer than this.
    /// </summary>
    public static byte GRID_MAX_STACK_HEIGHT => 4;
    // ————————————   VARIABLES   ————————————
    public static bool wasTrackSavedOnce = false;
    /// <summary>
    /// Indexed [x][y][z]. A part that covers several cells is referenced from each of them, so one
    /// object can appear many times.
    /// </summary>
    private static TrackPart[][][] trackGrid;
    /// <summary>
    /// Indexed [x][z] only, so it ignores layers. WriteInGrid sets a column from whichever part it
    /// wrote there last.
    /// </summary>
    private static bool[][] navigationWalls;
    /// <summary>
    /// Indexed [x][y][z] with y from 0 to GRID_MAX_STACK_HEIGHT. Layer 0 holds the ground blocks
    /// made in Initialize. A pierceable part on layer y registers its block on layer y+1, so a part
    /// placed on top of it can pierce it.
    /// </summary>
    private static PierceableBlock[][][] pierceableBlocks;

    public static Vector3Int?
        nextMissingTrackPartPosition = null; // Helper to know where the next wall should go in edit mode

    /// <summary>
    /// True once a demo has been stored by Serialize's caller or decoded by LoadFrom.
    /// </summary>
    public static bool HasDemo => bestTimeDemo != null;
    public static Demo bestTimeDemo = null;

    /// <summary>
    /// A track counts as dirty only after more than five parts have been placed without a save or
    /// load since then. For example, six parts on a new track give true.
    /// </summary>
    public static bool IsDirty => !wasTrackSavedOnce && trackPartsCount > 5u;

    /// <summary>
    /// Falls back to the operating-system user name when there is no local player.
    /// </summary>
    public static string playerName => Game.i.localPlayer?.playerName ?? Environment.UserName;
    /// <summary>
    /// Flattens every cell and removes repeats, so each multi-cell part is listed once. The list is
    /// rebuilt from the whole grid on each access.
    /// </summary>
    public static List<TrackPart> allTrackParts =>
        trackGrid.SelectMany(o => o).SelectMany(o => o).Where(o => o != null).Distinct().ToList();
    /// <summary>
    /// Counts parts, not cells: WriteInGrid adds one per part whatever its size, and RemoveFromGrid
    /// subtracts one.
    /// </summary>
    public static uint trackPartsCount { get; private set; } = 0;

    /// <summary>
    /// Searches the whole grid on each access and returns the first arrival part found, or null.
    /// </summary>
    public static TrackPart TrackArrival => allTrackParts.Find(o => o is TrackPartArrival);
    public static TrackInfo trackInfo;
    public static TrackLayoutElement[] trackLayout;
    /// <summary>
    /// Cleared by SoftUnload and ClearTrackParts, and held false while LoadFrom is placing parts,
    /// so isValid and HasTrackArrival report false during a load.
    /// </summary>
    private static bool isLoaded = false;

    /// <summary>
    /// Requires both a loaded track and a VALID result from CheckTrackValidity.
    /// </summary>
    public static bool isValid => isLoaded && trackInfo.validity == TrackInfo.EValidity.VALID;
    /// <summary>
    /// When trackInfo is null these accessors return the enum's zero value instead of throwing.
    /// </summary>
    public static TrackInfo.ELightSettingType lightSetting => trackInfo?.lightSetting ?? 0;
    public static TrackInfo.EEnvironmentType environment => trackInfo?.environment ?? 0;

    public static byte rotation => trackInfo?.rotation ?? 0;

    /// <summary>
    /// Allocates fresh grids, spawns one ground block per column, and makes sure trackInfo exists.
    /// It does not destroy earlier objects, so when a track is already loaded ClearTrackParts has
    /// to run first, as it does in LoadFrom and DestroyEverything.
    /// </summary>
    public static void Initialize()
    {
        LowDebug.Log("Initializing the TrackMaster");

        trackGrid = new TrackPart[GRID_SIZE_X][][];
        navigationWalls = new bool[GRID_SIZE_X][];
        pierceableBlocks = new PierceableBlock[GRID_SIZE_X][][];

        bestTimeDemo = null;

        // Builds the part grid in [x][y][z] order and the two-dimensional navigation map in the
        // same pass over x.
        for (int x = 0; x < GRID_SIZE_X; x++)
        {
            trackGrid[x] = new TrackPart[GRID_MAX_STACK_HEIGHT][];
            navigationWalls[x] = new bool[GRID_SIZE_Z];

            for (int y = 0; y < GRID_MAX_STACK_HEIGHT; y++)
            {
                trackGrid[x][y] = new TrackPart[GRID_SIZE_Z];
            }
        }

        for (int x = 0; x < GRID_SIZE_X; x++)
        {
            // Allocates one more layer than trackGrid, so a pierceable part on the top part layer
            // still has a slot above it for its block.
            pierceableBlocks[x] = new PierceableBlock[GRID_MAX_STACK_HEIGHT + 1][];

            for (int y = 0; y <= GRID_MAX_STACK_HEIGHT; y++)
            {
                pierceableBlocks[x][y] = new PierceableBlock[GRID_SIZE_Z];
                for (int z = 0; z < GRID_SIZE_Z; z++)
                {
                    // Only layer 0 gets an object here. Higher layers stay null until WriteInGrid
                    // registers a pierceable part below them.
                    if (y == 0)
                    {
                        // Centres the block on its cell. For x = 0: (0 − 7.5) × 10 = −75, which is
                        // halfway through the cell that GridToWorldPosition starts at −80.
                        Vector3 wPos = new Vector3
                        (
                            (x - ((GRID_SIZE_X - 1) * 0.5f)) * GRID_GROUND_UNIT,
                            0,
                            (z - ((GRID_SIZE_Z - 1) * 0.5f)) * GRID_GROUND_UNIT
                        );
                        PierceableBlock pb = UnityEngine
                            .Object.Instantiate(Game.i.library.groundUnit.gameObject).GetComponent<PierceableBlock>();
                        pb.transform.position = wPos;
                        pierceableBlocks[x][y][z] = pb;
                    }
                }
            }
        }

        // A trackInfo that is already set is kept, so LoadFrom and DestroyEverything keep the
        // name, author and settings. Only a missing one gets a default.
        if (trackInfo == null)
        {
            trackInfo = new TrackInfo()
            {
                author = playerName,
                trackName = Localization.Get("TRACK_EDITOR/DEFAULT_TRACK_NAME").Format(Disk.tracks.Count + 1),
                version = TrackDecoder.VERSION
            };
        }

        wasTrackSavedOnce = false;

        // Every initialization gets a new identity. LoadFrom puts back the file's id afterwards.
        trackInfo.id = Guid.NewGuid();
        trackPartsCount = 0;
        isLoaded = true;
    }

    /// <summary>
    /// Drops the demo, the leaderboard and the online id together and marks the track unsaved, so
    /// the next save carries none of them.
    /// </summary>
    public static void ClearBestFinishTime()
    {
        bestTimeDemo = null;
        trackInfo.ClearLeaderboard();
        trackInfo.onlineID = string.Empty;
        wasTrackSavedOnce = false;
    }

    /// <summary>
    /// Clears only the metadata and the loaded flag. Grid arrays and scene objects stay as they
    /// are, and the next Initialize builds a default trackInfo because this one is null.
    /// </summary>
    public static void SoftUnload()
    {
        trackInfo = null;
        isLoaded = false;
    }

    public static bool IsLoaded()
    {
        return isLoaded;
    }

    public static bool HasTrackArrival()
    {
        // The isLoaded check comes first so TrackArrival is not evaluated against grids that
        // ClearTrackParts has set to null.
        return isLoaded && TrackArrival != null;
    }

    /// <summary>
    /// Marks every cell of the part's rotated footprint, from position towards +x and +z, as
    /// occupied by the part. It also records each cell in gridPositions, sets the column's
    /// navigation flag, pierces ground where the sheet asks for it, and registers a pierceable
    /// part's block one layer up. The footprint uses the part's current transform rotation, so the
    /// rotation must be set before this call.
    /// </summary>
    public static void WriteInGrid(TrackPart trackPart, Vector3Int position)
    {
        // Writing the trackPart at the position it is at, with a delta that accounts for the trackpart's rotation
        Vector2Int rotatedSize = GetRotatedCompleteGridSize
        (
            new Vector2Int(trackPart.sheet.sizeX, trackPart.sheet.sizeZ),
            trackPart.transform.eulerAngles.y
        );

        PierceableBlock pb = null;
        // A sheet marked pierceable without a block makes the method return before any cell is
        // written, so the part is not in the grid and the count does not change.
        if (trackPart.sheet.isPierceable)
        {
            pb = trackPart.pierceableBlock;
            if (pb == null)
            {
                LowDebug.LogError(
                    "INVALID TrackPart defined as pierceable in the sheet, but doesn't have an actual pierceableBlock sheet!! Will not register as pierceable");
                return;
            }
        }

        for (int x = 0; x < rotatedSize.x; x++)
        {
            for (int z = 0; z < rotatedSize.y; z++)
            {
                // A cell that falls outside the grid is logged and skipped, and the other cells
                // are still written. Because the trackGrid write comes before gridPositions.Add, a
                // skipped cell is never recorded on the part.
                try
                {
                    // Pierces the block at the part's own layer: on layer 0 that is the ground
                    // block, and on higher layers it is the block registered by a pierceable part
                    // below.
                    if (trackPart.sheet.requiresGroundPiercing)
                    {
                        if (CanPierceUnder(position.x + x, position.y, position.z + z))
                        {
                            PierceUnder(position.x + x, position.y, position.z + z);
                        }
                        else
                        {
                            LowDebug.LogWarning(
                                $"Could NOT pierce under {position.x + x} {position.y} {position.z + z} (???) This should not happen");
                        }
                    }

                    // Each covered cell points at the same TrackPart instance, which is why
                    // allTrackParts removes repeats and Serialize checks gridPosition to find the
                    // anchor cell.
                    trackGrid[position.x + x][position.y][position.z + z] = trackPart;
                    trackPart.gridPositions.Add(new Vector3Int(position.x + x, position.y, position.z + z));
                    navigationWalls[position.x + x][position.z + z] = trackPart.sheet.isNavigationWall;
                    if (trackPart.sheet.isPierceable)
                    {
                        pierceableBlocks[position.x + x][position.y + 1][position.z + z] = pb;
                    }
                }
                catch (IndexOutOfRangeException e)
                {
                    LowDebug.LogError(
                        $"Tried to write OUT OF GRID position at {position} ({trackPart.sheet.name}, block {x} {z})");
                }
            }
        }

        trackPart.name = $"{position} {trackPart.sheet.name.ToUpper()}";
        // Counted once for the whole part even if some of its cells were out of range.
        trackPartsCount++;

        // The flag is only ever set here. RemoveFromGrid recomputes it, and Serialize reads it to
        // decide whether to write the custom-part list.
        if (trackPart.sheet.IsCustom)
        {
            trackInfo.containsCustomTrackparts = true;
        }
    }

    public static bool CanPierceUnder(int x, int y, int z)
    {
        return CanPierceUnder(new Vector3Int(x, y, z));
    }

    public static bool CanPierceUnder(Vector3Int position)
    {
        // The bounds check comes first so that out-of-range or negative positions return false
        // instead of throwing. Because IsInGrid limits y to the part layers, the extra top layer
        // of pierceableBlocks is never reported as pierceable.
        return IsInGrid(position) && pierceableBlocks[position.x][position.y][position.z] != null;
    }

    /// <summary>
    /// Has no bounds check, so callers must pass indices inside pierceableBlocks. An empty slot is
    /// ignored.
    /// </summary>
    public static void PierceUnder(int x, int y, int z)
    {
        if (pierceableBlocks[x][y][z] != null)
        {
            pierceableBlocks[x][y][z].Pierce();
        }
    }

    /// <summary>
    /// Undoes a pierce. RemoveFromGrid calls it for each cell of a part that required ground
    /// piercing.
    /// </summary>
    public static void CapUnder(int x, int y, int z)
    {
        if (pierceableBlocks[x][y][z] != null)
        {
            pierceableBlocks[x][y][z].Cap();
        }
    }

    /// <summary>
    /// Only x and z are used, so the answer is the same for every layer of a column. Outside the
    /// grid it logs and returns false, which means not blocked.
    /// </summary>
    public static bool IsNavigationBlocked(Vector3Int position)
    {
        try
        {
            return navigationWalls[position.x][position.z];
        }
        catch (IndexOutOfRangeException e)
        {
            LowDebug.LogError("Tried to get a navigation wall OUT OF GRID position at " + position);
            return false;
        }
    }

    /// <summary>
    /// Clears the cells of the footprint recomputed from gridPosition and the current rotation. If
    /// the part has been rotated since WriteInGrid, different cells are cleared. Unlike
    /// WriteInGrid, there is no out-of-range handling here.
    /// </summary>
    public static void RemoveFromGrid(TrackPart trackPart)
    {
        Vector3Int position = trackPart.gridPosition;

        Vector2Int rotatedSize = GetRotatedCompleteGridSize
        (
            new Vector2Int(trackPart.sheet.sizeX, trackPart.sheet.sizeZ),
            trackPart.transform.eulerAngles.y
        );

        for (int x = 0; x < rotatedSize.x; x++)
        {
            for (int z = 0; z < rotatedSize.y; z++)
            {
                // Removes the block this part registered one layer up, so parts above can no
                // longer pierce it.
                if (trackPart.sheet.isPierceable)
                {
                    pierceableBlocks[position.x + x][position.y + 1][position.z + z] = null;
                }

                if (trackPart.sheet.requiresGroundPiercing)
                {
                    CapUnder(position.x + x, position.y,
                        position.z + z);
                }

                trackGrid[position.x + x][position.y][position.z + z] = null;
                navigationWalls[position.x + x][position.z + z] = false;
            }
        }

        trackPart.gridPositions.Clear();
        trackPartsCount--;

        // The grid is already cleared by this point, so the check over the remaining parts leaves
        // out the part being removed. For example, removing the only custom part sets the flag to
        // false.
        if (trackPart.sheet.IsCustom)
        {
            trackInfo.containsCustomTrackparts = allTrackParts.Where(o => o.sheet.IsCustom).Count() > 0;
        }
    }

    /// <summary>
    /// The position must be inside the grid and hold a part. An empty cell passes null, and the
    /// other overload reads its gridPosition at once.
    /// </summary>
    public static void RemoveFromGrid(Vector3Int position)
    {
        TrackPart trackPart = trackGrid[position.x][position.y][position.z];
        RemoveFromGrid(trackPart);
    }

    public static TrackPart GetFromGrid(Vector3Int position)
    {
        // Positions outside the grid return null. The catch only triggers if the arrays are
        // smaller than the size constants.
        if (IsInGrid(position))
        {
            try
            {
                return trackGrid[position.x][position.y][position.z];
            }
            catch (IndexOutOfRangeException e)
            {
                throw new Exception($"Tried to get {position} from grid, but that is OUT OF RANGE. Grid length: " +
                                    $"{trackGrid.Length}:{trackGrid[0].Length}:{trackGrid[0][0].Length}");
            }
        }

        return null;
    }

    /// <summary>
    /// Subscribes before starting the load so the handler sees the scene change. The load is
    /// asynchronous, so the log line just after LoadSceneAsync runs before the scene has changed.
    /// </summary>
    public static void LaunchFromMemory()
    {
        LowDebug.Log("Launching from memory! Loading scene RUN...");
        // Set the event
        SceneManager.activeSceneChanged += StartGameAfterSceneLoad;

        SceneManager.LoadSceneAsync("RUN");
        LowDebug.Log("Scene loaded!");
        SoundPlayer.Play("sfx_game_launch", SoundPlayer.EChannelType.SFX, 1f, 1f, false);
    }

    /// <summary>
    /// Unsubscribes first so later scene changes do not load the track again. It then rebuilds the
    /// track from the downloaded bytes and starts the game in the new scene.
    /// </summary>
    static void StartGameAfterSceneLoad(UnityEngine.SceneManagement.Scene arg0, UnityEngine.SceneManagement.Scene arg1)
    {
        LowDebug.Log("Cleaning up events...");
        SceneManager.activeSceneChanged -= StartGameAfterSceneLoad;

        LowDebug.Log("Loading track from memory...");
        LoadFrom(Game.network.downloadedMemoryTrack.contents);
        LowDebug.Log("Done! Starting game...");
        Game.i.StartGame();

        LowDebug.Log("Game running on memory track, events clean.");
    }

    /// <summary>
    /// Bounds follow trackGrid: x and z below 16, y below 4, none negative.
    /// </summary>
    public static bool IsInGrid(Vector3Int position)
    {
        return position.x >= 0 && position.y >= 0 && position.z >= 0 &&
               position.x < GRID_SIZE_X && position.z < GRID_SIZE_Z && position.y < GRID_MAX_STACK_HEIGHT;
    }

    /// <summary>
    /// Builds a SerializationReadyTrack and hands it to TrackDecoder together with a 256×256
    /// picture of the map. The element lists are dense: one record for every cell, 16 × 4 × 16 =
    /// 1024, in x, y, z order. Cells without a part anchored there get an empty record.
    /// </summary>
    public static byte[] Serialize()
    {
        // Take a photo of the current edit mode map (graphic only)
        byte[] pngData = TrackPhotographer.TakePictureOfMap(256, 256, TrackPhotographer.EShotType.Modern);

        SerializationReadyTrack str = new SerializationReadyTrack();
        str.trackInfo = trackInfo;

        // Serialize the trackElements
        str.trackElements = new List<TrackElement>();
        str.customTrackElements = new List<CustomTrackElement>();

        for (int x = 0; x < GRID_SIZE_X; x++)
        {
            for (int y = 0; y < GRID_MAX_STACK_HEIGHT; y++)
            {
                for (int z = 0; z < GRID_SIZE_Z; z++)
                {
                    TrackPart tp = trackGrid[x][y][z];
                    // Only the anchor cell, the one equal to the part's gridPosition, stores the
                    // part. Its other cells, empty cells and custom parts all get id 0, which
                    // LoadFrom skips.
                    if (tp == null || tp.gridPosition != new Vector3Int(x, y, z) || tp.sheet.IsCustom)
                    {
                        if (Game.i.verboseTrackSerialization && tp != null && !tp.sheet.IsCustom)
                        {
                            LowDebug.Log(
                                $"Skipped {tp.name} on {new Vector3Int(x, y, z)} because gridPosition is {tp.gridPosition} and isCustom?{tp.sheet.IsCustom}");
                        }

                        str.trackElements.Add(new TrackElement(0, 0, x, y, z));
                    }
                    else
                    {
                        // Stores the rotation as the index returned by GetRotationIndex. LoadFrom
                        // multiplies it by 90 to get degrees.
                        str.trackElements.Add(new TrackElement(tp.sheet.id, (byte)tp.GetRotationIndex(), x, y, z));
                        if (Game.i.verboseTrackSerialization)
                        {
                            LowDebug.Log(
                                $"Saving element {tp?.sheet?.id} at position {tp.transform.position}");
                        }
                    }
                }
            }
        }

        // The second list is written only when the flag says custom parts exist. Otherwise it
        // stays empty and LoadFrom has nothing to loop over.
        if (str.trackInfo.containsCustomTrackparts)
        {
            for (int x = 0; x < GRID_SIZE_X; x++)
            {
                for (int y = 0; y < GRID_MAX_STACK_HEIGHT; y++)
                {
                    for (int z = 0; z < GRID_SIZE_Z; z++)
                    {
                        TrackPart tp = trackGrid[x][y][z];
                        if (tp == null || tp.gridPosition != new Vector3Int(x, y, z) || !tp.sheet.IsCustom)
                        {
                            if (tp != null && tp.sheet.IsCustom)
                            {
                                LowDebug.Log(
                                    $"Skipped {tp.name} on {new Vector3Int(x, y, z)} because gridPosition is {tp.gridPosition} and isCustom?{tp.sheet.IsCustom}");
                            }

                            // An empty id marks a cell with nothing to place. LoadFrom skips
                            // records whose id is null or empty.
                            str.customTrackElements.Add(new CustomTrackElement(string.Empty, 0, x, y, z));
                        }
                        else
                        {
                            str.customTrackElements.Add(new CustomTrackElement(tp.sheet.customTrackPartDefinition.Id,
                                (byte)tp.GetRotationIndex(), x, y, z));

                            if (Game.i.verboseTrackSerialization)
                            {
                                LowDebug.Log(
                                    $"Saving element {tp?.sheet?.customTrackPartDefinition?.Id} at position {tp.transform.position}");
                            }
                        }
                    }
                }
            }
        }


        // The demo is serialized to bytes with BinaryFormatter, then encoded through a chain of
        // compression, a prepended SHA-256 hash and AES. The AES key string is BestScoreHolder
        // with the text of the byte value 11 appended.
        if (bestTimeDemo != null)
        {
            Chain ch = new Chain();
            ch.Add(new Compression());
            ch.Add(new PrependHash(new SHA256()));
            ch.Add(new AES(trackInfo.BestScoreHolder + ((byte)11).ToString()));

            BinaryFormatter formatter = new BinaryFormatter();
            byte[] bytes;
            using (var demo = new System.IO.MemoryStream())
            {
                formatter.Serialize(demo, bestTimeDemo);
                bytes = demo.ToArray();
            }

            using (var onlyDemo = new System.IO.MemoryStream(bytes))
            {
                using (var encryptedDemo = new System.IO.MemoryStream())
                {
                    ch.Encode(onlyDemo, encryptedDemo);

                    str.encryptedDemo = encryptedDemo.ToArray();
                    LowDebug.Log(
                        $"Saved {str.encryptedDemo.Length} bytes of encrypted demo with key {trackInfo.BestScoreHolder + ((byte)11).ToString()}");
                }
            }
        }

        LowDebug.Log(
            $"Finished pre-serialization of {str.trackElements.Count} elements and {str.customTrackElements.Count} custom elements (containsCustomTPs?{str.trackInfo.containsCustomTrackparts})\r\nLeaderboards: {string.Join("\n", str.trackInfo.leaderboard?.Select(o => $"{o.ScoreHolder}=>{o.FinishTime}"))}\\n\r\n" +
            $"Demolength: {str.encryptedDemo?.Length}\r\n" +
            $"Parts: {str.trackElements?.Count}\r\n" +
            $"CustomParts: {str.customTrackElements?.Count}\r\n" +
            $"Name: {str?.trackInfo?.trackName}\r\n" +
            $"GUID: {str?.trackInfo?.id}"
        );
        // TrackDecoder combines the picture and the prepared track into the file bytes that
        // ParseHeaders and LoadFrom read.
        return TrackDecoder.SerializeTrack(pngData, str);
    }

    /// <summary>
    /// Gives the corner of a cell, not its centre. For x = 0: (0 − 16/2) × 10 = −80. LoadFrom adds
    /// GetRotatedCompleteSizeOffset to reach the centre of the footprint.
    /// </summary>
    public static Vector3 GridToWorldPosition(Vector3Int gridPosition)
    {
        return new Vector3
        (
            (gridPosition.x - (GRID_SIZE_X / 2f)) * GRID_GROUND_UNIT,
            gridPosition.y * GRID_UPWARDS_UNIT,
            (gridPosition.z - (GRID_SIZE_Z / 2f)) * GRID_GROUND_UNIT
        );
    }

    /// <summary>
    /// Looks at the four horizontal neighbours of every cell the part covers and leaves out the
    /// part itself. Nothing is deduplicated, so a neighbour touching two of the part's cells
    /// appears twice.
    /// </summary>
    public static List<TrackPart> GetHorizontalSurroundings(TrackPart trackPart)
    {
        List<TrackPart> results = new List<TrackPart>();

        foreach (Vector3Int pos in trackPart.gridPositions)
        {
            // Surroundings only touch horizontal blocks for now, since vertical connections are not computed
            foreach (Vector3Int surPos in new Vector3Int[]
                     {
                         pos + Vector3Int.left,
                         pos + Vector3Int.right,
                         pos + new Vector3Int(0, 0, 1),
                         pos + new Vector3Int(0, 0, -1)
                     })
            {
                if (IsInGrid(surPos) &&
                    trackGrid[surPos.x][surPos.y][surPos.z] != null &&
                    trackGrid[surPos.x][surPos.y][surPos.z] != trackPart)
                {
                    results.Add(trackGrid[surPos.x][surPos.y][surPos.z]);
                }
            }
        }

        return results;
    }

    /// <summary>
    /// Gives half a cell, 5 units, on each axis whose size is odd, and 0 on even axes. A 3×2 piece
    /// gives (5, 0, 0).
    /// </summary>
    public static Vector3 GetSizeOffset(Vector2Int pieceSize)
    {
        return new Vector3
            (
                (pieceSize.x % 2) / 2f,
                0,
                (pieceSize.y % 2) / 2f
            ) *
            GRID_GROUND_UNIT;
    }

    /// <summary>
    /// Odd quarter turns swap the X and Z offsets. For example, 90° rounds to 1 and 270° rounds to
    /// 3, and both swap.
    /// </summary>
    public static Vector3 GetRotatedSizeOffset(Vector2Int pieceSize, float rotation)
    {
        int rot = Mathf.RoundToInt(rotation / 90f);

        Vector3 orig = GetSizeOffset(pieceSize);

        if (rot % 2 == 0)
        {
            return orig;
        }

        return new Vector3(orig.z, 0, orig.x);
    }

    /// <summary>
    /// Same swap rule as above, applied to the half-footprint offset.
    /// </summary>
    public static Vector3 GetRotatedCompleteSizeOffset(Vector2Int pieceSize, float rotation)
    {
        int rot = Mathf.RoundToInt(rotation / 90f);

        Vector3 orig = GetCompleteSizeOffset(pieceSize);

        if (rot % 2 == 0)
        {
            return orig;
        }

        return new Vector3(orig.z, 0, orig.x);
    }

    /// <summary>
    /// Footprint in cells after rotation. For example, a 2×1 piece at 90° covers 1×2 cells.
    /// </summary>
    public static Vector2Int GetRotatedCompleteGridSize(Vector2Int pieceSize, float rotation)
    {
        int rot = Mathf.RoundToInt(rotation / 90f);

        if (rot % 2 == 0)
        {
            return new Vector2Int(pieceSize.x, pieceSize.y);
        }

        return new Vector2Int(pieceSize.y, pieceSize.x);
    }

    /// <summary>
    /// Half the footprint in world units. A 2×1 piece gives (10, 0, 5), which moves a cell corner
    /// to the centre of the piece.
    /// </summary>
    public static Vector3 GetCompleteSizeOffset(Vector2Int pieceSize)
    {
        return new Vector3
            (
                (pieceSize.x / 2f),
                0,
                (pieceSize.y / 2f)
            ) *
            GRID_GROUND_UNIT;
    }

    public static Vector3 GetSizeOffset(Vector3Int pieceSize)
    {
        return GetSizeOffset(new Vector2Int(pieceSize.x, pieceSize.z));
    }

    public static TrackInfo ParseHeaders(byte[] binaryData)
    {
        return TrackDecoder.ParseHeaders(binaryData);
    }

    /// <summary>
    /// Rebuilds the scene from file bytes in this order: take the file's metadata, clear old parts,
    /// initialize, instantiate all standard and then all custom parts, decode the demo, pierce
    /// under piercing parts, then check validity. An unknown standard part throws and stops the
    /// load partway through. An unknown custom part is only skipped.
    /// </summary>
    public static void LoadFrom(byte[] binaryData)
    {
        SerializationReadyTrack str = TrackDecoder.DeserializeTrack(binaryData);

        TrackInfo.ELightSettingType keepLightSetting = trackInfo?.lightSetting ?? 0;
        TrackInfo.EEnvironmentType keepEnvironment = trackInfo?.environment ?? 0;
        // Saved before Initialize, which assigns a new Guid, and restored right after it.
        Guid wasId = str.trackInfo.id;
        trackInfo = str.trackInfo;
        LowDebug.Log($"Starting to load track {trackInfo.trackName}, GUID is {trackInfo.id}...");

        TrackInfo.ELightSettingType lightSettingToSet = trackInfo.lightSetting;
        TrackInfo.EEnvironmentType environmentToSet = trackInfo.environment;


        // Overriding environment and lightSetting so the game "fakes" following the game config
        trackInfo.environment = keepEnvironment;
        trackInfo.lightSetting = keepLightSetting;
        // Stays NotComputed unless CheckTrackValidity reaches the arrival.
        trackInfo.validity = TrackInfo.EValidity.NotComputed;

        if (isLoaded)
        {
            ClearTrackParts();
        }

        SetLightSetting(lightSettingToSet);
        SetEnvironment(environmentToSet);

        // trackInfo is non-null here, so Initialize keeps the file's metadata and only rebuilds
        // grids, ground blocks and counters. It also clears bestTimeDemo, so a demo that fails to
        // decode leaves it null.
        Initialize();

        trackInfo.id = wasId;
        // Held false until every part is placed, so isValid and HasTrackArrival stay false during
        // the load.
        isLoaded = false;
        List<TrackPart> pierceBelow = new List<TrackPart>();

        foreach (TrackElement te in str.trackElements)
        {
            byte partId = te.id;
            float rotation = te.rotation * 90f;

            if (partId != 0)
            {
                TrackPartSheet sheet = Game.i.library.trackParts.Find(o => o.id == partId);
                int x = te.x;
                int y = te.y;
                int z = te.z;

                // Files of version 6 or lower skip any part whose sheet has the starting-line
                // part's name.
                if (trackInfo.version <= 6 &&
                    sheet?.name == Game.i.library.startingLineTrackPart.name) // Legacy versions with no start line
                {
                    continue;
                }

                if (sheet == null)
                {
                    throw new UnknownTrackPartException();
                }

                GameObject prefab = sheet.prefab;
                // Cell corner plus half the rotated footprint. For a 2×1 part at 90° on cell
                // (3,0,5): (−50, 0, −30) + (5, 0, 10) = (−45, 0, −20), the middle of cells (3,5)
                // and (3,6).
                Vector3 position = GridToWorldPosition(new Vector3Int(x, y, z)) +
                                   GetRotatedCompleteSizeOffset(new Vector2Int(sheet.sizeX, sheet.sizeZ), rotation);

                TrackPart instance = UnityEngine.Object.Instantiate(prefab, position,
                    Quaternion.Euler(Vector3.up * rotation)).GetComponent<TrackPart>();
                instance.sheet = sheet;
                instance.isPlaced = true;
                instance.doNotUpdateObvoTia = true;
                // Parts are configured before WriteInGrid because it reads the sheet and the
                // rotation set at instantiation.
                instance.Staticize();

                // WriteInGrid already pierces as each part goes in. The later pass repeats this
                // once every part exists, which reaches blocks registered by pierceable parts
                // written after the piercing part.
                if (instance.sheet.requiresGroundPiercing)
                {
                    pierceBelow.Add(instance);
                }

                WriteInGrid(instance, new Vector3Int(x, y, z));
            }
        }

        foreach (CustomTrackElement cte in str.customTrackElements)
        {
            string partId = cte.id;
            float rotation = cte.rotation * 90f;

            if (!string.IsNullOrEmpty(partId))
            {
                TrackPartSheet sheet =
                    Game.i.library.trackParts.Find(o => o.customTrackPartDefinition?.Id == partId);

                if (sheet == null)
                {
                    LowDebug.LogWarning("Found unknown trackpart " + partId +
                                        " while deserializing track! This part will be skipped.");
                    continue;
                }


                int x = cte.x;
                int y = cte.y;
                int z = cte.z;

                GameObject prefab = sheet.prefab;
                Vector3 position = GridToWorldPosition(new Vector3Int(x, y, z)) +
                                   GetRotatedCompleteSizeOffset(new Vector2Int(sheet.sizeX, sheet.sizeZ), rotation);

                TrackPart instance = UnityEngine.Object.Instantiate(prefab, position,
                    Quaternion.Euler(Vector3.up * rotation)).GetComponent<TrackPart>();
                instance.sheet = sheet;
                instance.isPlaced = true;
                instance.doNotUpdateObvoTia = true;
                instance.Staticize();

                if (instance.sheet.requiresGroundPiercing)
                {
                    pierceBelow.Add(instance);
                }

                WriteInGrid(instance, new Vector3Int(x, y, z));
            }
        }

        // An empty or missing demo only produces a log line. bestTimeDemo then stays null from
        // Initialize.
        if (str.encryptedDemo != null && str.encryptedDemo.Length > 0)
        {
            LowDebug.Log(
                $"Attempting to load {str.encryptedDemo.Length} bytes of demo with key {str.trackInfo.BestScoreHolder + str.trackInfo.version}");
            Chain ch = new Chain();
            ch.Add(new Compression());
            ch.Add(new PrependHash(new SHA256()));
            // Here the AES key string is BestScoreHolder followed by the file's version number.
            ch.Add(new AES(str.trackInfo.BestScoreHolder + str.trackInfo.version));


            // The binder is given Demo and three demo event types for the formatter to resolve.
            BinaryFormatter formatter = new BinaryFormatter { Binder = new Networking.Controllers.ControllerInfoBinder(typeof(Demo), typeof(DemoEvents.CarState), typeof(DemoEvents.Horn), typeof(DemoEvents.PowerUpActivation)) };
            try
            {
                LowDebug.Log($"Reading {str.encryptedDemo.Length} bytes of recorded demo");

                byte[] bytes;
                using (var demo = new System.IO.MemoryStream(str.encryptedDemo))
                {
                    using (var onlyDemo = new System.IO.MemoryStream())
                    {
                        ch.Decode(demo, onlyDemo);
                        bytes = onlyDemo.ToArray();
                    }

                    using (var ms = new System.IO.MemoryStream(bytes))
                    {
                        // A result that is not a Demo becomes null. The log on the next line then
                        // throws, and the catch below handles that too.
                        bestTimeDemo = formatter.Deserialize(ms) as Demo;
                        LowDebug.Log("Successfully loaded best time demo of scoreholder " + bestTimeDemo.PlayerName);
                    }
                }
            }
            catch (Exception e)
            {
                LowDebug.LogWarning($"Error when chain-decoding the track demo:\n{e}");
            }
        }
        else
        {
            LowDebug.Log($"Loaded a demo-less trackfile (encrypted demo is {str.encryptedDemo?.Length} bytes)");
        }

        // Goes over every cell of each piercing part after all parts are placed.
        foreach (TrackPart tp in pierceBelow)
        {
            foreach (Vector3Int pos in tp.gridPositions)
            {
                if (CanPierceUnder(pos))
                {
                    PierceUnder(pos.x, pos.y, pos.z);
                }
                else
                {
                    LowDebug.LogWarning(
                        $"Warning - attempted to pierce under {pos} but there is nothing pierceable there ({(IsInGrid(pos) ? trackGrid[pos.x][pos.y][pos.z]?.name : "OUT OF GRID")})");
                }
            }
        }

        // A freshly loaded track counts as saved, so IsDirty is false until it is edited.
        wasTrackSavedOnce = true;
        isLoaded = true;

        CheckTrackValidity();
        LowDebug.Log($"Finished loading track {trackInfo.trackName}, GUID is {trackInfo.id}");
    }

    /// <summary>
    /// Destroys every part referenced in the grid and the ground blocks on layer 0, then sets the
    /// grids to null. Initialize must run before any other grid access. A multi-cell part is
    /// reached once for each of its cells.
    /// </summary>
    private static void ClearTrackParts()
    {
        for (int x = 0; x < GRID_SIZE_X; x++)
        {
            for (int y = 0; y < GRID_MAX_STACK_HEIGHT; y++)
            {
                for (int z = 0; z < GRID_SIZE_Z; z++)
                {
                    TrackPart tp = trackGrid[x][y][z];

                    if (tp != null)
                    {
                        UnityEngine.Object.Destroy(tp.gameObject);
                    }
                }
            }
        }

        for (int x = 0; x < GRID_SIZE_X; x++)
        {
            for (int z = 0; z < GRID_SIZE_Z; z++)
            {
                PierceableBlock pb = pierceableBlocks[x][0][z];

                if (pb != null)
                {
                    UnityEngine.Object.Destroy(pb.gameObject);
                }
            }
        }

        trackPartsCount = 0;
        trackGrid = null;
        pierceableBlocks = null;
        isLoaded = false;
    }

    public static void DestroyEverything()
    {
        // The track gets a new identity but keeps its other metadata, because Initialize only
        // replaces a null trackInfo.
        trackInfo.id = Guid.NewGuid();
        ClearTrackParts();
        Initialize();
    }

    /// <summary>
    /// Starts at the arrival part and follows, for each part, the connection whose rotated input
    /// matches the current heading. Each step adds a TrackLayoutElement linked to the one before
    /// it. Reaching the arrival again sets VALID. A loop, a dead end, a missing neighbour or more
    /// than 1000 steps stops the walk and leaves validity NotComputed.
    /// </summary>
    public static void CheckTrackValidity()
    {
        List<TrackLayoutElement> layout = new List<TrackLayoutElement>();

        TrackPart arrival = TrackArrival;

        TrackPart current = arrival;

        if (arrival == null)
        {
            LowDebug.LogWarning("No validity check possible: startline is missing.");
            nextMissingTrackPartPosition = null;
            return;
        }

        // Only the first listed connection of the arrival part is used to set the starting
        // heading.
        Vector2Int heading = arrival.GetRotatedConnection(arrival.sheet.possibleConnections[0])
            .inputDirection; // Arrival only has one, racing forward
        trackInfo.validity = TrackInfo.EValidity.NotComputed;

        int hardLimit = 0;
        bool loopFail = false;
        // current starts at the arrival, which is not added to the layout until the walk comes
        // back to it. The first layout element is therefore the part after the arrival, and the
        // last one is the arrival itself.
        while (current != null)
        {
            current.UpdateConnections();

            TrackPart.TrackPartConnection conn =
                current.GetNext(heading); // Either this gets a new part or it is the end of the track (normal OR invalid)

            if (conn != null)
            {
                LowDebug.Log($"Computing track part {current.name} at {current.gridPosition}...");

                // Find where i can exit from here so i can handle direction switches
                // Example:
                // From S to N (left-to-right) on a [Left-to-top curve, bottom-to-right straight, right-to-left S-curve-straight-curve, S-curve2, S-curve1, top-to-bottom straight and S curve] road,
                // you first enter the road at [Left-to-top curve] (with input from left), whose only possible connection is ([left > up])
                // It handles this piece just fine, adding it to the layout. Then, it goes to [bottom-to-right straight], with valid connections (left > right) and (bottom > up)
                // Here it goes along the connection (left > right) because it's in that direction.
                // Then, [right-to-left S-curve] with valid connections ([1](left > right) and [2](right > left)) - These are both valid in the track!
                // It comes into an issue when it gets back to [bottom-to-right straight], since the heading is (left > right).
                // It goes back in forever loop between S-curve, s-curve2, s-curve1 and bottom-to-right which throws an exception since it has been there before (TABLE-FLIP EMOJI)
                // This fixes that issue
                foreach (TrackPart.PossibleConnection posConn in current.sheet.possibleConnections)
                {
                    // Connections are stored unrotated on the sheet and turned into world
                    // directions for this part's rotation before they are compared with heading.
                    TrackPart.PossibleConnection r = current.GetRotatedConnection(posConn);
                    if (r.inputDirection == heading) // Input matches: Moving forward efficiently on a possible track
                    {
                        heading = r
                            .outputDirection; // Set the next heading to the output of the current trackpart going further

                        if (current == conn.destination)
                        {
                            // Correct this: Never go to yourself
                            throw new Exception(
                                $"Misconfigured trackpart pipes: Leaving {current.name} at {current.gridPosition}, stumbled on the SAME PART AGAIN. This should NOT happen.");
                        }

                        TrackLayoutElement tae = layout.Count > 0 ? layout.Last() : null;
                        LowDebug.Log("Added " + conn.destination.name + " right after " + current.name +
                                     " to the layout, going further");
                        current = conn
                            .destination; // And set the head to the next part and compute it (by doing it again)
                        // The same position reached again with the same heading is a loop. The
                        // check runs against elements already in the layout, before this part is
                        // added.
                        if (layout.Find(o => o.heading == heading && o.gridPosition == current.gridPosition) != null)
                        {
                            LowDebug.LogWarning("Detected a loop during track validation! Stopping there.");
                            ComputeNextMissingTrackPartPositionForHelpDisplay(current);
                            loopFail = true;
                            break;
                        }

                        TrackLayoutElement tl = new TrackLayoutElement(current)
                        {
                            gridPosition = current.gridPosition,
                            previous = tae,
                            heading = heading,
                            index = layout.Count,
                            entryConnection = conn
                        };

                        if (tae != null)
                        {
                            tae.next = tl;
                        }

                        // A loop-ender element is linked back to the first element, which closes
                        // the circuit.
                        if (tl.isLoopEnder)
                        {
                            tl.next = layout[0];
                        }

                        // Records the part's position in the list on the part itself, so other
                        // code can look it up.
                        current.unreliableLayoutIndex = layout.Count;
                        layout.Add(tl);
                        break;
                    }

                    // Runs for each connection checked before the matching one, and for all of
                    // them when none matches.
                    ComputeNextMissingTrackPartPositionForHelpDisplay(current);
                }


                if (loopFail)
                {
                    break; // Ends it here as a "validation step failed" without an issue to deal with super specifically
                }

                // If no connection matched, current was never advanced to the destination, so this
                // tells a dead end apart from a successful step.
                if (current != conn.destination) // Did not find a valid connection, stopping there:
                {
                    // Right now we don't have a good way to highlight where the problem is (like the first part we went through that has an issue)
                    // We'll design something a bit better, but that's more leadworks
                    ComputeNextMissingTrackPartPositionForHelpDisplay(current);
                    LowDebug.Log(
                        $"Could not find a valid connection out of {current} at {current.gridPosition}, stopping there.");
                    break;
                }

                if (current == arrival) // We found the arrival track, this means either we succeeded or we looped back
                {
                    LowDebug.Log("Found arrival! Finished.");
                    trackInfo.validity = TrackInfo.EValidity.VALID;
                    nextMissingTrackPartPosition = null;
                    break;
                }
            }
            else
            {
                ComputeNextMissingTrackPartPositionForHelpDisplay(current);
                LowDebug.Log($"Nothing found next to {current} at {current.gridPosition}, stopping there.");
                break;
            }

            hardLimit++;
            if (hardLimit >
                1000) // 1000 Track Parts in total is a reasonable limit I believe? (currently up to 200 usually)
            {
                break;
            }
        }

        // trackLayout is only replaced after a valid walk. A failed check leaves the previous
        // layout in place.
        if (isValid)
        {
            trackLayout = layout.ToArray();
        }
    }

    /// <summary>
    /// Sets nextMissingTrackPartPosition to the output cell of the first connection whose neighbour
    /// is empty or has no input facing back, and stops there. It sets null when a connection is
    /// satisfied. Outputs that lead into an arrival part are passed over without changing the
    /// field.
    /// </summary>
    public static void ComputeNextMissingTrackPartPositionForHelpDisplay(TrackPart startingPart)
    {
        foreach (
            TrackPart.PossibleConnection
            posConn in startingPart.sheet
                .possibleConnections) // First, map the current part's next possible output part and position
        {
            TrackPart.PossibleConnection rotatedPosConn = startingPart.GetRotatedConnection(posConn);
            Vector3Int posCheck = startingPart.gridPosition +
                                  rotatedPosConn
                                      .outputDelta; // Position o nthe output with the delta of the rotated connection
            TrackPart found = null;
            TrackPart foundNext = GetFromGrid(
                posCheck); // We get to the position found in the rotated possible connection, expecting to find something
            // An arrival part in the output cell is left alone, whatever its connections are.
            if (!(foundNext is TrackPartArrival))
            {
                if (foundNext != null) // If we found something
                {
                    foreach (
                        TrackPart.PossibleConnection
                        subPosCon in foundNext.sheet.possibleConnections) // Map out their possible connections
                    {
                        TrackPart.PossibleConnection subRotatedPos = foundNext.GetRotatedConnection(subPosCon);

                        if (subRotatedPos.inputDirection == rotatedPosConn.outputDirection
                           ) // Compare if their input matches the next output of the parent (ie straight-straight with compatible rotations)
                        {
                            found = foundNext;
                            break;
                        }
                    }
                }

                if (found == null)
                {
                    nextMissingTrackPartPosition =
                        posCheck; // Since the found part is invalid, we set this as the missing position
                    return;
                }

                nextMissingTrackPartPosition = null;
            }
        }
    }

    /// <summary>
    /// These setters require a non-null trackInfo. Both mark the track unsaved.
    /// </summary>
    public static void SetLightSetting(TrackInfo.ELightSettingType ls)
    {
        trackInfo.lightSetting = ls;
        wasTrackSavedOnce = false;
        LowDebug.Log($"Set light setting to {ls}");
    }

    public static void SetEnvironment(TrackInfo.EEnvironmentType ee)
    {
        trackInfo.environment = ee;
        wasTrackSavedOnce = false;
        LowDebug.Log($"Set environment to {ee}");
    }

    /// <summary>
    /// Extension on TrackInfo. It returns false for a null or empty id and for a string of four
    /// '\0' characters.
    /// </summary>
    public static bool HasOnlineId(this TrackInfo ti)
    {
        return
            ti.onlineID != null &&
            ti.onlineID != string.Empty &&
            ti.onlineID != string.Join("", Enumerable.Range(0, 4).Select(o => Convert.ToChar((byte)0)));
    }

    /// <summary>
    /// Thrown by LoadFrom when a standard part id matches no sheet in the library.
    /// </summary>
    public class UnknownTrackPartException : Exception
    {
    }
}
