using System;
using UnityEngine;
using static ObvoTia.Example.Scene;

namespace ObvoTia.Example
{
	/// <summary>
	/// The gameplay assets of the scene: the stock track parts with their connections (start line, road,
	/// turn, a block to build upon, roads holding a power-up), the power-ups on the car, and the ghost's
	/// settings on the driver. The art is blank.
	/// </summary>
	public static class Gameplay
	{
		/// <summary>
		/// A power-up road's id is 5 plus its type's enum value, so every id in library.trackParts
		/// stays unique only if no other part uses those values.
		/// </summary>
		public const byte START = 1, ROAD = 2, TURN = 3, BLOCK = 4, POWERUP_ROAD = 5;

		/// <summary>
		/// Directions lie on the grid plane (x, y), while cell deltas are 3D with z as "ahead".
		/// </summary>
		static readonly Vector2Int north = new Vector2Int(0, 1), south = new Vector2Int(0, -1), east = new Vector2Int(1, 0), west = new Vector2Int(-1, 0);
		static readonly Vector3Int ahead = new Vector3Int(0, 0, 1), behind = new Vector3Int(0, 0, -1), right = new Vector3Int(1, 0, 0);

		public static void Fill(Library library, Transform holder)
		{
			// A part is entered from the cell before it and left into the cell after it, both given from its own cell
			var forward = Connection(behind, north, ahead, north);
			// The reverse of forward, so straight pieces can be driven both ways.
			var backward = Connection(ahead, south, behind, south);
			// The start line is one-way only and cannot be placed by the player, nor more than
			// once.
			library.startingLineTrackPart = Part<TrackPartArrival>(library, holder, START, "START", false, forward);
			Part<TrackPart>(library, holder, ROAD, "ROAD", true, forward, backward);
			// Entered from behind heading north, the turn leaves to the right heading east. The
			// second connection is the same path driven backwards.
			Part<TrackPart>(library, holder, TURN, "TURN", true, Connection(behind, north, right, east), Connection(right, west, behind, south));
			// With no connections, a block only serves as ground to build upon.
			Part<TrackPart>(library, holder, BLOCK, "BLOCK", true).isBuildableUpon = true;
			foreach (PowerUp.EType type in new[] { PowerUp.EType.ROCKET, PowerUp.EType.ELECTRIC, PowerUp.EType.OIL, PowerUp.EType.ICE })
			{
				TrackPartSheet sheet = Part<TrackPart>(library, holder, (byte)(POWERUP_ROAD + (int)type), "POWERUP_" + type, true, forward, backward);
				PickablePowerUp pickable = Child(sheet.prefab.transform, "POWERUP").gameObject.AddComponent<PickablePowerUp>();
				pickable.gameObject.AddComponent<SphereCollider>();
				pickable.type = type;
				pickable.visual = Child(pickable.transform, "VISUAL").gameObject;
				pickable.light = Child(pickable.transform, "LIGHT").gameObject.AddComponent<Light>();
			}
			PierceableBlock ground = library.groundUnit;
			// An existing component is reused rather than adding a second one of the same type.
			Set(ground, "meshFilter", ground.GetComponent<MeshFilter>() ?? ground.gameObject.AddComponent<MeshFilter>());
			Set(ground, "meshRenderer", ground.GetComponent<MeshRenderer>() ?? ground.gameObject.AddComponent<MeshRenderer>());
			foreach (Library.PowerUpInfo info in library.powerUpInfos)
			{
				if (!info.mesh.GetComponent<MeshRenderer>()) info.mesh.AddComponent<MeshRenderer>();
			}

			Transform powerUps = library.customVehicleTemplate.GetComponent<Vehicle>().powerUpVisuals.transform;
			powerUps.gameObject.AddComponent<RocketPowerUp>().shuriken = Particles(powerUps, "ROCKET");
			ZapPowerUp zap = powerUps.gameObject.AddComponent<ZapPowerUp>();
			zap.zapFX = Child(powerUps, "ZAP").gameObject;
			zap.trigger = zap.zapFX.AddComponent<CollisionEventTransmitter>();
			// As a trigger, the zap's sphere reports overlaps without physically blocking cars.
			zap.zapFX.AddComponent<SphereCollider>().isTrigger = true;
			zap.zapShockRenderer = Child(powerUps, "ZAP_SHOCK").gameObject.AddComponent<LineRenderer>();
			zap.zapImpactShuriken = Particles(powerUps, "ZAP_IMPACT");
			GameObject oil = new GameObject("OilSplat");
			// With worldPositionStays false, the template takes the holder's transform as its
			// parent space.
			oil.transform.SetParent(holder, false);
			oil.AddComponent<BoxCollider>().isTrigger = true;
			oil.AddComponent<PowerUpOilSplat>();
			powerUps.gameObject.AddComponent<OilPowerUp>().oilPrefab = oil;
			IcePowerUp ice = powerUps.gameObject.AddComponent<IcePowerUp>();
			ice.iceShuriken = Particles(powerUps, "ICE");
			ice.iceBlockMesh = Child(powerUps, "ICE_BLOCK").gameObject;
			ice.iceBlockMesh.SetActive(false);
			ice.iceBlockMeshVisuals = Child(ice.iceBlockMesh.transform, "VISUALS");

			// A car prefab knows its sheet, as the garage's preview cars read it
			foreach (VehicleSheet sheet in library.sheets) sheet.vehiclePrefab.GetComponent<Vehicle>().sheet = sheet;
			Set(library.driver.GetComponent<Driver>(), "demoSettings", ScriptableObject.CreateInstance<NetworkSettings>());
		}

		static TrackPartSheet Part<T>(Library library, Transform holder, byte id, string name, bool isAvailableToPlace, params TrackPart.PossibleConnection[] connections) where T : TrackPart
		{
			var sheet = ScriptableObject.CreateInstance<TrackPartSheet>();
			sheet.id = id;
			sheet.name = name;
			sheet.isAvailableToPlace = isAvailableToPlace;
			// A part can be placed repeatedly exactly when the player can place it at all.
			sheet.canBePlacedRepeatedly = isAvailableToPlace;
			sheet.possibleConnections = connections;
			sheet.connectionRotationPivotPerRotationIndex = new Vector2[0];

			var prefab = Prefab(holder, name, typeof(BoxCollider));
			T part = prefab.AddComponent<T>();
			part.meshObject = Child(prefab.transform, "MESH");
			part.meshObject.gameObject.AddComponent<MeshFilter>();
			part.meshObject.gameObject.AddComponent<MeshRenderer>().sharedMaterial = library.trackPartMaterial;
			part.soundToPlay = string.Empty;
			sheet.prefab = prefab;
			library.trackParts.Add(sheet);
			return sheet;
		}

		static TrackPart.PossibleConnection Connection(Vector3Int inputDelta, Vector2Int inputDirection, Vector3Int outputDelta, Vector2Int outputDirection) =>
			new TrackPart.PossibleConnection { inputDelta = inputDelta, inputDirection = inputDirection, outputDelta = outputDelta, outputDirection = outputDirection };

		static ParticleSystem Particles(Transform parent, string name) => Child(parent, name).gameObject.AddComponent<ParticleSystem>();
	}
}
