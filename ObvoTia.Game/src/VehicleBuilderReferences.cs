using UnityEngine;

/// <summary>
/// Sits on the template of custom vehicles, next to its Vehicle, and points at the places the
/// builder fills from a vehicle definition. The template faces +Z, with +X on its right.
/// </summary>
public class VehicleBuilderReferences : MonoBehaviour
{
	/// <summary>
	/// Receives the body model
	/// </summary>
	public Transform body;

	/// <summary>
	/// Left then right; each receives a tire model
	/// </summary>
	public Transform[] frontTires = new Transform[2];
	public Transform[] rearTires = new Transform[2];

	/// <summary>
	/// Left then right
	/// </summary>
	public Transform[] frontHoverPoints = new Transform[2];
	public Transform[] rearHoverPoints = new Transform[2];

	/// <summary>
	/// Holds the headlights, raised to the definition's headlights height
	/// </summary>
	public Transform headlights;
}
