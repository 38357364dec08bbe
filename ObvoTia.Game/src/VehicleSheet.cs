/*
 * Holds a vehicle's prefab, visual settings and handling values as a Unity asset. A custom
 * definition set at runtime marks the vehicle as custom and changes how its display name is found.
 */
using System;
using ObvoTia.Shared;
using UnityEngine;

[CreateAssetMenu]
public class VehicleSheet : ScriptableObject
{
	/// <summary>
	/// Not serialized, so it stays null and the sheet counts as built-in until
	/// SetCustomVehicleDefinition is called.
	/// </summary>
	[NonSerialized]
	private CustomVehicleDefinition customVehicleDefinition;
	public CustomVehicleDefinition CustomVehicleDefinition => customVehicleDefinition;
	public bool IsCustom => CustomVehicleDefinition != null;
	/// <summary>
	/// Custom vehicles show their asset name as is. Others look up a localization key, so a sheet
	/// named truck uses VEHICLES/TRUCK.
	/// </summary>
	public string FancyName => IsCustom ? name : Localization.Get("VEHICLES/" + name.ToUpper());

	public void SetCustomVehicleDefinition(CustomVehicleDefinition def)
	{
		customVehicleDefinition = def;
	}
	
	public GameObject vehiclePrefab;

	[Header("Visual")]
	[Range(0, 2)]
	public int colors;

	[Range(0.7f, 1.2f)]
	public float pitchMultiplier = 1.0f;

	public EEngine engine;
	public Color headlightsColor = Color.white;
	
	[Header("Handling")]
	public float weight = 1;

	public float acceleration = 1.4f;
	public float turnSpeed = 0.4f;
	public float maxSpeed = 10;
	public float maxTurn = 2;
	public float forwardFriction = 2;
	public float turnFriction = 2;
	public float airControl = 0.1f;
	[Range(0, 1)] public float inertia = 0.2f;
	
	[Header("Technical")] // ReSharper disable InconsistentNaming
	public float turnSpeedRedux = 0.4f;
	public float steerForceWhenTurning = 0.4f;
	public float backwardsSpeedLimit = 0.6f; // ReSharper enable InconsistentNaming
	
	[Header("Suspensions")] // ReSharper disable InconsistentNaming
	public float groundRepulsion;
	public float groundCheckLength;
	// ReSharper enable InconsistentNaming

	public enum EEngine
	{
		LIGHT,
		MEDIUM,
		HEAVY
	}
}
