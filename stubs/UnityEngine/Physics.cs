// Stand-in for the Unity engine (UnityEngine.PhysicsModule): colliders, rigidbodies and Physics queries.
// Plain: there is no collision world, so raycasts and casts hit nothing and no trigger or collision
// message is ever sent. A Rigidbody still moves: forces change its velocity as in Unity, and each fixed
// step (Engine.RunFrame) moves a non-kinematic body by its velocity and angular velocity, with
// Physics.gravity when useGravity is set, and its drag.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

	public struct LayerMask
	{
		int m_Mask;
		public int value { get => m_Mask; set => m_Mask = value; }
		public static implicit operator int(LayerMask mask) => mask.m_Mask;
		public static implicit operator LayerMask(int value) => new LayerMask { m_Mask = value };

		// The project's layers (Unity's built-in ones, then the game's), in the order of its settings.
		static readonly string[] layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "TrackPart", "NoCollide", "Ghost", "Car", "ObstructingLevelElement", "BaseLevel" };
		public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(layers, layerName);
		public static int GetMask(params string[] layerNames)
		{
			int mask = 0;
			foreach (var n in layerNames)
			{
				int l = NameToLayer(n);
				if (l >= 0) mask |= 1 << l;
			}
			return mask;
		}
	}

	public class Collider : Component
	{
		public bool enabled = true;
		public bool isTrigger;
		public Bounds bounds => new Bounds(transform.position, Vector3.zero);
	}
	public class BoxCollider : Collider
	{
		public Vector3 center;
		public Vector3 size = Vector3.one;
	}
	public class SphereCollider : Collider
	{
		public Vector3 center;
		public float radius = 0.5f;
	}
	public class MeshCollider : Collider
	{
		public Mesh sharedMesh;
	}

	public class Rigidbody : Component
	{
		public float mass = 1f;
		public float drag;
		public float angularDrag = 0.05f;
		public bool useGravity = true;
		public bool isKinematic;
		public float maxAngularVelocity = 7f;
		public Vector3 centerOfMass;
		[NonSerialized] Vector3 linear, angular;

		public Vector3 velocity { get => linear; set => linear = value; }
		public Vector3 angularVelocity { get => angular; set => angular = value; }
		public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);

		Vector3 Change(Vector3 force, ForceMode mode, float inertia)
		{
			float dt = Time.fixedDeltaTime;
			switch (mode)
			{
				case ForceMode.Force: return force * dt / inertia;
				case ForceMode.Acceleration: return force * dt;
				case ForceMode.Impulse: return force / inertia;
				default: return force;
			}
		}
		public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
		public void AddForce(Vector3 force, ForceMode mode)
		{
			if (!isKinematic) linear += Change(force, mode, Mathf.Max(mass, 1E-7f));
		}
		public void AddTorque(Vector3 torque, ForceMode mode)
		{
			if (!isKinematic) angular += Change(torque, mode, Mathf.Max(mass, 1E-7f));
		}
		public void AddRelativeTorque(Vector3 torque, ForceMode mode) => AddTorque(transform.TransformDirection(torque), mode);
		public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
		{
			AddForce(force, mode);
			AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
		}
		public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier) =>
			AddExplosionForce(explosionForce, explosionPosition, explosionRadius, upwardsModifier, ForceMode.Force);
		// The force falls off linearly to zero at the radius (no falloff when the radius is 0).
		public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier, ForceMode mode)
		{
			Vector3 from = explosionPosition - Vector3.up * upwardsModifier;
			Vector3 d = worldCenterOfMass - from;
			float dist = (worldCenterOfMass - explosionPosition).magnitude;
			if (explosionRadius > 0f && dist > explosionRadius) return;
			float scale = explosionRadius > 0f ? 1f - dist / explosionRadius : 1f;
			Vector3 dir = d.sqrMagnitude > 1E-12f ? d.normalized : Vector3.up;
			AddForce(dir * explosionForce * scale, mode);
		}

		// One fixed step of motion; called by the frame loop after the scripts' FixedUpdate.
		internal void Integrate(float dt)
		{
			if (isKinematic) return;
			if (useGravity) linear += Physics.gravity * dt;
			linear *= Mathf.Clamp01(1f - drag * dt);
			angular *= Mathf.Clamp01(1f - angularDrag * dt);
			if (angular.magnitude > maxAngularVelocity) angular = angular.normalized * maxAngularVelocity;
			transform.position += linear * dt;
			float angle = angular.magnitude * dt * Mathf.Rad2Deg;
			if (angle > 0f) transform.rotation = Quaternion.AngleAxis(angle, angular) * transform.rotation;
		}
	}

	public struct RaycastHit
	{
		public Vector3 point { get; set; }
		public Collider collider { get; internal set; }
	}

	public struct ContactPoint
	{
		public Vector3 point { get; internal set; }
	}

	public class Collision
	{
		public ContactPoint[] contacts { get; internal set; } = new ContactPoint[0];
		public Collider collider { get; internal set; }
		public GameObject gameObject => collider?.gameObject;
	}

	// No collision world: every query misses.
	public static class Physics
	{
		public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

		public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance) => false;
		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) { hitInfo = default; return false; }
		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) { hitInfo = default; return false; }
		public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) { hitInfo = default; return false; }
		public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, out RaycastHit hitInfo, Quaternion orientation, float maxDistance) { hitInfo = default; return false; }

		internal static void Step(float dt)
		{
			foreach (Rigidbody rb in Engine.FindObjects(typeof(Rigidbody), false)) rb.Integrate(dt);
		}
	}
}
