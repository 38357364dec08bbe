// Stand-in for the Unity engine (UnityEngine.CoreModule): Transform and RectTransform. A transform keeps
// its local position, rotation and scale; world values are worked out through the parent chain.
// RectTransform keeps its pivot and sizeDelta (anchors all at one point), from which its rect follows.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public enum Space { World = 0, Self = 1 }

	public class Transform : Component, IEnumerable
	{
		Vector3 m_LocalPosition;
		Quaternion m_LocalRotation = Quaternion.identity;
		Vector3 m_LocalScale = Vector3.one;
		[NonSerialized] internal Transform parentTransform;
		[NonSerialized] internal List<Transform> children = new List<Transform>();

		internal Transform() { }

		public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
		public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = Quaternion.Normalize(value); }
		public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }
		public Vector3 localEulerAngles { get => m_LocalRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }

		public Vector3 position
		{
			get => parentTransform != null ? parentTransform.TransformPoint(m_LocalPosition) : m_LocalPosition;
			set => localPosition = parentTransform != null ? parentTransform.InverseTransformPoint(value) : value;
		}
		public Quaternion rotation
		{
			get => parentTransform != null ? parentTransform.rotation * m_LocalRotation : m_LocalRotation;
			set => localRotation = parentTransform != null ? Quaternion.Inverse(parentTransform.rotation) * value : value;
		}
		public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
		public Vector3 lossyScale => parentTransform != null ? Vector3.Scale(parentTransform.lossyScale, m_LocalScale) : m_LocalScale;

		public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
		public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
		public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

		public Vector3 TransformPoint(Vector3 p)
		{
			Vector3 r = m_LocalPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, p);
			return parentTransform != null ? parentTransform.TransformPoint(r) : r;
		}
		public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
		public Vector3 InverseTransformPoint(Vector3 p)
		{
			Vector3 q = parentTransform != null ? parentTransform.InverseTransformPoint(p) : p;
			return Unscale(Quaternion.Inverse(m_LocalRotation) * (q - m_LocalPosition), m_LocalScale);
		}
		public Vector3 InverseTransformPoint(float x, float y, float z) => InverseTransformPoint(new Vector3(x, y, z));
		public Vector3 TransformVector(Vector3 v)
		{
			Vector3 r = m_LocalRotation * Vector3.Scale(m_LocalScale, v);
			return parentTransform != null ? parentTransform.TransformVector(r) : r;
		}
		public Vector3 InverseTransformVector(Vector3 v)
		{
			Vector3 q = parentTransform != null ? parentTransform.InverseTransformVector(v) : v;
			return Unscale(Quaternion.Inverse(m_LocalRotation) * q, m_LocalScale);
		}
		public Vector3 TransformDirection(Vector3 d) => rotation * d;
		public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
		static Vector3 Unscale(Vector3 v, Vector3 s) =>
			new Vector3(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);

		public void Translate(Vector3 translation) => Translate(translation, Space.Self);
		public void Translate(Vector3 translation, Space relativeTo) =>
			position += relativeTo == Space.World ? translation : TransformDirection(translation);
		public void Translate(float x, float y, float z) => Translate(new Vector3(x, y, z), Space.Self);
		public void Translate(Vector3 translation, Transform relativeTo) =>
			position += relativeTo != null ? relativeTo.TransformDirection(translation) : translation;

		public void Rotate(Vector3 eulers) => Rotate(eulers, Space.Self);
		public void Rotate(Vector3 eulers, Space relativeTo)
		{
			Quaternion q = Quaternion.Euler(eulers);
			if (relativeTo == Space.Self) localRotation = m_LocalRotation * q;
			else rotation = q * rotation;
		}
		public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z), Space.Self);
		public void Rotate(float x, float y, float z, Space relativeTo) => Rotate(new Vector3(x, y, z), relativeTo);
		public void Rotate(Vector3 axis, float angle) => Rotate(axis, angle, Space.Self);
		public void Rotate(Vector3 axis, float angle, Space relativeTo)
		{
			Vector3 worldAxis = relativeTo == Space.Self ? TransformDirection(axis) : axis;
			rotation = Quaternion.AngleAxis(angle, worldAxis) * rotation;
		}
		public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
		public void LookAt(Transform target, Vector3 worldUp) => LookAt(target.position, worldUp);
		public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
		public void LookAt(Vector3 worldPosition, Vector3 worldUp)
		{
			Vector3 d = worldPosition - position;
			if (d.sqrMagnitude > 1E-12f) rotation = Quaternion.LookRotation(d, worldUp);
		}

		// Hierarchy
		public Transform parent { get => parentTransform; set => SetParent(value, true); }
		public Transform root
		{
			get
			{
				Transform t = this;
				while (t.parentTransform != null) t = t.parentTransform;
				return t;
			}
		}
		public int childCount => children.Count;
		public Transform GetChild(int index) => children[index];
		public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
		public void SetParent(Transform p) => SetParent(p, true);
		public void SetParent(Transform p, bool worldPositionStays)
		{
			if (p == parentTransform) return;
			for (Transform t = p; t != null; t = t.parentTransform)
				if (t == this) return;
			SetParentSilently(p, worldPositionStays);
			Engine.RefreshTree(gameObject);
		}
		internal void SetParentSilently(Transform p, bool worldPositionStays)
		{
			Vector3 pos = position, scale = lossyScale;
			Quaternion rot = rotation;
			parentTransform?.children.Remove(this);
			parentTransform = p;
			if (p != null) p.children.Add(this);
			else if (gameObject != null && gameObject.sceneHandle == 0) gameObject.sceneHandle = SceneManagement.SceneManager.activeHandle;
			if (worldPositionStays)
			{
				position = pos;
				rotation = rot;
				localScale = p != null ? Unscale(scale, p.lossyScale) : scale;
			}
		}
		/// <summary>
		/// A root transform is left unchanged in this stub, while Unity reorders it among the
		/// scene's root objects.
		/// </summary>
		public void SetSiblingIndex(int index)
		{
			if (parentTransform == null) return;
			var list = parentTransform.children;
			list.Remove(this);
			list.Insert(Mathf.Clamp(index, 0, list.Count), this);
		}

		// Finds a child by name, or by a path of names separated by '/'.
		public Transform Find(string n) => FindPath(n, false);
		internal Transform FindPath(string path, bool includeSelf)
		{
			string[] parts = path.Split('/');
			Transform t = this;
			int i = 0;
			if (includeSelf)
			{
				if (parts[0] != t.name) return null;
				i = 1;
			}
			for (; i < parts.Length; i++)
			{
				Transform next = null;
				foreach (var c in t.children)
					if (!c.destroyed && c.name == parts[i]) { next = c; break; }
				if (next == null) return null;
				t = next;
			}
			return t;
		}

		// Unity changes an object's Transform into a RectTransform when a UI component is added.
		internal void BecomeRect()
		{
			var r = new RectTransform();
			r.m_LocalPosition = m_LocalPosition;
			r.m_LocalRotation = m_LocalRotation;
			r.m_LocalScale = m_LocalScale;
			r.parentTransform = parentTransform;
			if (parentTransform != null) parentTransform.children[parentTransform.children.IndexOf(this)] = r;
			r.children = children;
			foreach (var c in children) c.parentTransform = r;
			r.owner = owner;
			owner.components[0] = r;
			children = new List<Transform>();
			parentTransform = null;
			destroyed = true;
		}
	}

	public class RectTransform : Transform
	{
		Vector2 m_SizeDelta = new Vector2(100f, 100f);
		Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

		internal RectTransform() { }

		public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }
		public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }
		public Vector2 anchoredPosition
		{
			get => new Vector2(localPosition.x, localPosition.y);
			set => localPosition = new Vector3(value.x, value.y, localPosition.z);
		}
		public Rect rect => new Rect(-m_Pivot.x * m_SizeDelta.x, -m_Pivot.y * m_SizeDelta.y, m_SizeDelta.x, m_SizeDelta.y);
	}
}
