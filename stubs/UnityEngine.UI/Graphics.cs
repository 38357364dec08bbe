// Stand-in for Unity's UI package, namespace UnityEngine.UI (not served by any registry): the
// graphics (Graphic, MaskableGraphic, Image, RawImage) keep their colour, sprite, texture and fill;
// a Graphic builds its quad into a VertexHelper when asked. Nothing is drawn.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class VertexHelper
	{
		private readonly List<Vector3> m_Positions = new List<Vector3>();
		private readonly List<Color32> m_Colors = new List<Color32>();
		private readonly List<Vector2> m_Uvs = new List<Vector2>();
		private readonly List<int> m_Indices = new List<int>();

		public void Clear()
		{
			m_Positions.Clear();
			m_Colors.Clear();
			m_Uvs.Clear();
			m_Indices.Clear();
		}

		public void AddVert(Vector3 position, Color32 color, Vector2 uv0)
		{
			m_Positions.Add(position);
			m_Colors.Add(color);
			m_Uvs.Add(uv0);
		}

		public void AddTriangle(int idx0, int idx1, int idx2)
		{
			m_Indices.Add(idx0);
			m_Indices.Add(idx1);
			m_Indices.Add(idx2);
		}
	}

	[RequireComponent(typeof(RectTransform))]
	public abstract class Graphic : UIBehaviour
	{
		public Color color = Color.white;
		public bool raycastTarget = true;

		public RectTransform rectTransform { get { return transform as RectTransform; } }

		/// <summary>
		/// Always returns the plain rect in this stub; Unity snaps it to whole pixels when the
		/// canvas is pixel perfect and not in world space.
		/// </summary>
		public Rect GetPixelAdjustedRect()
		{
			return rectTransform.rect;
		}

		protected virtual void OnPopulateMesh(VertexHelper vh)
		{
			var r = GetPixelAdjustedRect();
			Color32 c = color;
			vh.Clear();
			vh.AddVert(new Vector3(r.x, r.y), c, new Vector2(0f, 0f));
			vh.AddVert(new Vector3(r.x, r.y + r.height), c, new Vector2(0f, 1f));
			vh.AddVert(new Vector3(r.x + r.width, r.y + r.height), c, new Vector2(1f, 1f));
			vh.AddVert(new Vector3(r.x + r.width, r.y), c, new Vector2(1f, 0f));
			vh.AddTriangle(0, 1, 2);
			vh.AddTriangle(2, 3, 0);
		}
	}

	public abstract class MaskableGraphic : Graphic
	{
	}

	public class Image : MaskableGraphic
	{
		public Sprite sprite;

		private float m_FillAmount = 1f;
		public float fillAmount
		{
			get { return m_FillAmount; }
			set { m_FillAmount = Mathf.Clamp01(value); }
		}
	}

	public class RawImage : MaskableGraphic
	{
		public Texture texture;
	}
}
