/*
 * Describes one placeable track part as a Unity asset. It holds the grid size, rotation pivots,
 * shop and placement flags, prefab and connections, plus a custom definition for modded parts.
 */
using System;
using Broadcast.Shared;
using UnityEngine;

[CreateAssetMenu(menuName = "Track part", fileName = "MyTrackPart")]
public class TrackPartSheet : ScriptableObject
{
	/// <summary>
	/// Custom only when a definition exists with a non-empty Id; a null definition or an empty Id
	/// means a built-in part.
	/// </summary>
	public bool IsCustom => !string.IsNullOrEmpty(customTrackPartDefinition?.Id);
	public byte id;

	[Header("Placement")]
	public int sizeX = 1;
	public int sizeZ = 1;

	public Vector2 connectionRotationPivot;

	public Vector2[] connectionRotationPivotPerRotationIndex;

	public Vector2 GetPivotPerRotationIndex(int index)
	{
		// Falls back to the shared pivot when the index lies past the per-rotation array. With two
		// entries, index 3 returns connectionRotationPivot.
		if (index < connectionRotationPivotPerRotationIndex.Length)
			return connectionRotationPivotPerRotationIndex[index];

		return connectionRotationPivot;
	}

	[Header("Shop")]
	public bool isAvailableToPlace;
	public bool canBePlacedRepeatedly;
	public bool isBuildableUpon;
	public enum ECategory
	{
		TRACKPART,
		COSMETIC,
		FOLIAGE,
		MODPACK,
		OTHER
	}
	public ECategory category;
	public GameObject prefab;

	[Header("Flags")]
	public bool doNotReplaceOn;
	public bool isNavigationWall;
	public bool requiresGroundPiercing;
	public bool isPierceable;

	[Header("ModPack")]
	public CustomTrackPartDefinition customTrackPartDefinition;

	[Header("Connections")]
	public TrackPart.PossibleConnection[] possibleConnections = new TrackPart.PossibleConnection[0];

	[Header("Pivot")]
	public bool useAutoPivot = true;
}
