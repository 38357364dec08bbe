/*
 * Wraps one placed TrackPart as a node of a doubly linked track layout, with its order index, grid
 * cell, heading and entry connection, and derives sheet data and world positions from it.
 */
using UnityEngine;

public class TrackLayoutElement
{
    public TrackLayoutElement next;
    public TrackLayoutElement previous;
    public TrackPart.TrackPartConnection entryConnection;
    public int index;
    public Vector3Int gridPosition;
    public Vector2Int heading;
    TrackPart trackPart;
    public TrackLayoutElement(TrackPart tp)
    {
        trackPart = tp;
    }
    public bool isLoopEnder { get { return trackPart == TrackMaster.TrackArrival; } }
    public bool doNotReplaceOn { get { return trackPart.sheet.doNotReplaceOn; } }
    public bool respawnLow { get { return trackPart.sheet.isBuildableUpon; } }
    /// <summary>
    /// Half the X size plus the Z size; a 3x1 sheet gives 2.5.
    /// </summary>
    public float length { get { return trackPart.sheet.sizeX * 0.5f + trackPart.sheet.sizeZ; } }
    public Vector3 transformForward { get { return trackPart.transform.forward; } }
    public string SheetName { get { return trackPart.sheet.name; } }



    public void HintForThisFrame()
    {
        trackPart.SetIsHintedForThisFrame();
    }

    public Vector3 GetCorrectedPosition()
    {
        // (1,0,1) times half a ground unit moves from the cell corner to its floor centre.
        return TrackMaster.GridToWorldPosition(gridPosition) + (Vector3.one - Vector3.up) * TrackMaster.GRID_GROUND_UNIT * 0.5f;
    }

    public Vector3 GetNavigationPosition()
    {
        // The entry cell's floor centre is raised 1 unit when this or the previous part is
        // buildable upon, and 4 units otherwise.
        return TrackMaster.GridToWorldPosition(entryConnection.gridEntryPoint) + (Vector3.one - Vector3.up) * TrackMaster.GRID_GROUND_UNIT * 0.5f
            + Vector3.up * (respawnLow || (previous != null && previous.respawnLow) ? 1 : 4);
    }
}
