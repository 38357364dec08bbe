// Stand-in for Unity's TextMeshPro package, namespace TMPro (not served by any registry): a text
// keeps its string, colour, size and spacing; ForceMeshUpdate lays the characters out as plain
// quads, one per visible character, so the text's mesh data can be read and moved. Nothing is
// drawn.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
	public struct TMP_CharacterInfo
	{
		public bool isVisible;
		public int materialReferenceIndex;
		public int vertexIndex;
	}

	public struct TMP_MeshInfo
	{
		public Mesh mesh;
		public Vector3[] vertices;
	}

	public class TMP_TextInfo
	{
		public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
		public TMP_MeshInfo[] meshInfo = new TMP_MeshInfo[0];

		public TMP_MeshInfo[] CopyMeshInfoVertexData()
		{
			var copy = new TMP_MeshInfo[meshInfo.Length];
			for (int i = 0; i < meshInfo.Length; i++)
			{
				copy[i].mesh = meshInfo[i].mesh;
				copy[i].vertices = (Vector3[])meshInfo[i].vertices.Clone();
			}
			return copy;
		}
	}

	public abstract class TMP_Text : MaskableGraphic
	{
		public string text = string.Empty;
		public float fontSize = 36f;
		public float lineSpacing;

		private TMP_TextInfo m_TextInfo;
		public TMP_TextInfo textInfo { get { return m_TextInfo ?? (m_TextInfo = new TMP_TextInfo()); } }

		public void SetText(string sourceText)
		{
			text = sourceText;
		}

		// One material, one quad of fontSize per character on a single line; blanks get no quad.
		public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
		{
			string s = text ?? string.Empty;
			var info = textInfo;
			info.characterInfo = new TMP_CharacterInfo[s.Length];
			int visible = 0;
			for (int i = 0; i < s.Length; i++)
			{
				if (char.IsWhiteSpace(s[i]))
					continue;
				info.characterInfo[i].isVisible = true;
				info.characterInfo[i].vertexIndex = visible * 4;
				visible++;
			}
			var vertices = new Vector3[visible * 4];
			for (int i = 0; i < s.Length; i++)
			{
				if (!info.characterInfo[i].isVisible)
					continue;
				int v = info.characterInfo[i].vertexIndex;
				float x = i * fontSize * 0.5f;
				vertices[v] = new Vector3(x, 0f, 0f);
				vertices[v + 1] = new Vector3(x, fontSize, 0f);
				vertices[v + 2] = new Vector3(x + fontSize * 0.5f, fontSize, 0f);
				vertices[v + 3] = new Vector3(x + fontSize * 0.5f, 0f, 0f);
			}
			Mesh mesh = info.meshInfo.Length > 0 ? info.meshInfo[0].mesh : new Mesh();
			mesh.vertices = vertices;
			info.meshInfo = new[] { new TMP_MeshInfo { mesh = mesh, vertices = vertices } };
		}

		// The mesh would go to the canvas renderer; nothing is drawn here.
		public void UpdateGeometry(Mesh mesh, int index)
		{
		}
	}

	public class TextMeshProUGUI : TMP_Text
	{
	}
}
