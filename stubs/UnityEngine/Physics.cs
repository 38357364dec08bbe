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
	public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }
	public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }
	public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }

	[Flags]
	public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }

	public struct LayerMask
	{
		int m_Mask;
		public int value { get => m_Mask; set => m_Mask = value; }
		public static implicit operator int(LayerMask mask) => mask.m_Mask;
		public static implicit operator LayerMask(int value) => new LayerMask { m_Mask = value };

		// The project's layers (Unity's built-in ones, then the game's), in the order of its settings.
		static readonly string[] layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "TrackPart", "NoCollide", "Ghost", "Car", "ObstructingLevelElement", "BaseLevel" };
		public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(layers, layerName);
		public static string LayerToName(int layer) => layer >= 0 && layer < layers.Length ? layers[layer] : "";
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
		public PhysicMaterial material, sharedMaterial;
		public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
		public Bounds bounds => new Bounds(transform.position, Vector3.zero);
		public Vector3 ClosestPoint(Vector3 position) => transform.position;
		public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) { hitInfo = default; return false; }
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
	public class CapsuleCollider : Collider
	{
		public Vector3 center;
		public float radius = 0.5f, height = 2f;
		public int direction = 1;
	}
	public class MeshCollider : Collider
	{
		public Mesh sharedMesh;
		public bool convex;
	}
	public class PhysicMaterial : Object
	{
		public float bounciness, dynamicFriction = 0.6f, staticFriction = 0.6f;
	}

	public class Rigidbody : Component
	{
		public float mass = 1f;
		public float drag;
		public float angularDrag = 0.05f;
		public bool useGravity = true;
		public bool isKinematic;
		public bool detectCollisions = true;
		public float maxAngularVelocity = 7f;
		public Vector3 centerOfMass;
		public RigidbodyInterpolation interpolation;
		public CollisionDetectionMode collisionDetectionMode;
		public RigidbodyConstraints constraints;
		[NonSerialized] Vector3 linear, angular;

		public Vector3 velocity { get => linear; set => linear = value; }
		public Vector3 angularVelocity { get => angular; set => angular = value; }
		public Vector3 position { get => transform.position; set => transform.position = value; }
		public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
		public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
		public void MovePosition(Vector3 p) => transform.position = p;
		public void MoveRotation(Quaternion r) => transform.rotation = r;
		public bool IsSleeping() => false;
		public void WakeUp() { }
		public void Sleep() { linear = angular = Vector3.zero; }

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
		public void AddForce(float x, float y, float z) => AddForce(new Vector3(x, y, z));
		public void AddRelativeForce(Vector3 force, ForceMode mode = ForceMode.Force) => AddForce(transform.TransformDirection(force), mode);
		public void AddTorque(Vector3 torque) => AddTorque(torque, ForceMode.Force);
		public void AddTorque(Vector3 torque, ForceMode mode)
		{
			if (!isKinematic) angular += Change(torque, mode, Mathf.Max(mass, 1E-7f));
		}
		public void AddRelativeTorque(Vector3 torque) => AddRelativeTorque(torque, ForceMode.Force);
		public void AddRelativeTorque(Vector3 torque, ForceMode mode) => AddTorque(transform.TransformDirection(torque), mode);
		public void AddForceAtPosition(Vector3 force, Vector3 position) => AddForceAtPosition(force, position, ForceMode.Force);
		public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode)
		{
			AddForce(force, mode);
			AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode);
		}
		public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius) =>
			AddExplosionForce(explosionForce, explosionPosition, explosionRadius, 0f, ForceMode.Force);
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
			Vector3 v = linear, w = angular;
			if ((constraints & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0f;
			if ((constraints & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0f;
			if ((constraints & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0f;
			if ((constraints & RigidbodyConstraints.FreezeRotationX) != 0) w.x = 0f;
			if ((constraints & RigidbodyConstraints.FreezeRotationY) != 0) w.y = 0f;
			if ((constraints & RigidbodyConstraints.FreezeRotationZ) != 0) w.z = 0f;
			transform.position += v * dt;
			float angle = w.magnitude * dt * Mathf.Rad2Deg;
			if (angle > 0f) transform.rotation = Quaternion.AngleAxis(angle, w) * transform.rotation;
		}
	}

	public struct RaycastHit
	{
		public Vector3 point { get; set; }
		public Vector3 normal { get; set; }
		public float distance { get; set; }
		public Collider collider { get; internal set; }
		public Transform transform => collider?.transform;
		public Rigidbody rigidbody => collider?.attachedRigidbody;
	}

	public struct ContactPoint
	{
		public Vector3 point { get; internal set; }
		public Vector3 normal { get; internal set; }
		public Collider thisCollider { get; internal set; }
		public Collider otherCollider { get; internal set; }
	}

	public class Collision
	{
		public ContactPoint[] contacts { get; internal set; } = new ContactPoint[0];
		public Collider collider { get; internal set; }
		public GameObject gameObject => collider?.gameObject;
		public Transform transform => collider?.transform;
		public Rigidbody rigidbody => collider?.attachedRigidbody;
		public Vector3 relativeVelocity { get; internal set; }
		public Vector3 impulse { get; internal set; }
		public int contactCount => contacts.Length;
		public ContactPoint GetContact(int index) => contacts[index];
	}

	// No collision world: every query misses.
	public static class Physics
	{
		public const int DefaultRaycastLayers = -5;
		public const int AllLayers = -1;
		public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
		public static bool autoSimulation { get; set; } = true;

		public static bool Raycast(Vector3 origin, Vector3 direction) => false;
		public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance) => false;
		public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask) => false;
		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo) { hitInfo = default; return false; }
		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) { hitInfo = default; return false; }
		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask) { hitInfo = default; return false; }
		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction q) { hitInfo = default; return false; }
		public static bool Raycast(Ray ray) => false;
		public static bool Raycast(Ray ray, float maxDistance) => false;
		public static bool Raycast(Ray ray, out RaycastHit hitInfo) { hitInfo = default; return false; }
		public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance) { hitInfo = default; return false; }
		public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask) { hitInfo = default; return false; }
		public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers) => new RaycastHit[0];
		public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers) => new RaycastHit[0];
		public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction) => false;
		public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, out RaycastHit hitInfo) { hitInfo = default; return false; }
		public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, out RaycastHit hitInfo, Quaternion orientation, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers) { hitInfo = default; return false; }
		public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers) { hitInfo = default; return false; }
		public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers) => new Collider[0];
		public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents) => new Collider[0];
		public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers) => false;
		public static void IgnoreCollision(Collider a, Collider b, bool ignore = true) { }
		public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true) { }

		internal static void Step(float dt)
		{
			foreach (var g in Engine.objects.ToArray())
				if (g.activeInHierarchy)
					foreach (var c in g.components.ToArray())
						if (c is Rigidbody rb && !rb.destroyed) rb.Integrate(dt);
		}
	}
}
