// Stand-in for the Unity engine (UnityEngine.CoreModule, ImageConversionModule, UIModule,
// ParticleSystemModule): textures, sprites, materials, shaders, meshes, cameras, lights, renderers,
// canvases and the screen. Nothing is drawn: a camera's Render() fills its target texture with the
// camera's background colour, so reading pixels back gives a blank image of the asked size.
// Texture2D keeps real pixels; EncodeToPNG writes a real PNG and LoadImage reads PNG files
// (8-bit grey, grey+alpha, RGB, RGBA, non-interlaced; other images only give their size).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
	public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12 }
	public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
	public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
	public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }
	public enum ShadowQuality { Disable = 0, HardOnly = 1, All = 2 }

	public class Texture : Object
	{
		[SerializeField] internal int w, h;
		public virtual int width { get => w; set => w = value; }
		public virtual int height { get => h; set => h = value; }
		public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
	}

	public class Texture2D : Texture
	{
		[SerializeField] Color32[] pixels;
		public TextureFormat format { get; private set; }

		public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
		/// <summary>
		/// Pixels are kept as Color32 whatever textureFormat says, and mipChain is ignored, so no
		/// mip levels exist; in Unity the format decides how pixels are stored.
		/// </summary>
		public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
		{
			w = width;
			h = height;
			format = textureFormat;
			pixels = new Color32[Math.Max(0, width * height)];
		}
		public void SetPixel(int x, int y, Color color)
		{
			if (x >= 0 && y >= 0 && x < w && y < h) pixels[y * w + x] = color;
		}
		public Color[] GetPixels() => pixels.Select(p => (Color)p).ToArray();
		public void SetPixels(Color[] colors)
		{
			for (int i = 0; i < pixels.Length && i < colors.Length; i++) pixels[i] = colors[i];
		}
		/// <summary>
		/// Empty here: Unity uploads changed pixels to the GPU, while this stub reads and writes
		/// the pixel array directly, so no change is ever pending.
		/// </summary>
		public void Apply() { }
		/// <summary>
		/// Empty here: Unity recompresses the texture and changes its format, while in this stub
		/// the pixels and format stay as they were.
		/// </summary>
		public void Compress(bool highQuality) { }

		// Copies from RenderTexture.active (a blank render) into this texture at (destX, destY).
		public void ReadPixels(Rect source, int destX, int destY) => ReadPixels(source, destX, destY, true);
		/// <summary>
		/// recalculateMipMaps is ignored. With no active render texture this stub writes opaque
		/// black, where Unity reads from the screen.
		/// </summary>
		public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
		{
			RenderTexture rt = RenderTexture.active;
			for (int y = 0; y < (int)source.height; y++)
				for (int x = 0; x < (int)source.width; x++)
				{
					int sx = (int)source.x + x, sy = (int)source.y + y;
					Color32 c = rt != null ? rt.Get(sx, sy) : new Color32(0, 0, 0, 255);
					SetPixel(destX + x, destY + y, c);
				}
		}

		internal byte[] ToPng() => Png.Encode(w, h, pixels);
		internal bool FromImage(byte[] data)
		{
			if (!Png.Decode(data, out int width, out int height, out Color32[] decoded)) return false;
			w = width;
			h = height;
			pixels = decoded ?? new Color32[width * height];
			return true;
		}
	}

	public static class ImageConversion
	{
		public static byte[] EncodeToPNG(this Texture2D tex) => tex.ToPng();
		/// <summary>
		/// Only PNG data is read here, so JPG data, which Unity's LoadImage also accepts, gives
		/// false. A PNG with a pixel layout that Decode does not handle still returns true and sets
		/// the size, but every pixel is left as an all-zero Color32.
		/// </summary>
		public static bool LoadImage(this Texture2D tex, byte[] data) => tex.FromImage(data);
	}

	// A minimal PNG writer and reader (zlib through DeflateStream, CRC-32 and Adler-32 by hand).
	static class Png
	{
		static readonly uint[] crcTable = Enumerable.Range(0, 256).Select(n =>
		{
			uint c = (uint)n;
			for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
			return c;
		}).ToArray();

		static uint Crc(byte[] data, int start, int count)
		{
			uint c = 0xFFFFFFFFu;
			for (int i = start; i < start + count; i++) c = crcTable[(c ^ data[i]) & 0xFF] ^ (c >> 8);
			return c ^ 0xFFFFFFFFu;
		}
		static void WriteUInt(Stream s, uint v)
		{
			s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
		}
		static void Chunk(Stream s, string type, byte[] data)
		{
			WriteUInt(s, (uint)data.Length);
			byte[] body = new byte[4 + data.Length];
			for (int i = 0; i < 4; i++) body[i] = (byte)type[i];
			Buffer.BlockCopy(data, 0, body, 4, data.Length);
			s.Write(body, 0, body.Length);
			WriteUInt(s, Crc(body, 0, body.Length));
		}

		// Unity's rows start at the bottom; PNG's start at the top.
		internal static byte[] Encode(int w, int h, Color32[] px)
		{
			byte[] raw = new byte[h * (w * 4 + 1)];
			int o = 0;
			for (int y = h - 1; y >= 0; y--)
			{
				raw[o++] = 0;
				for (int x = 0; x < w; x++)
				{
					Color32 c = px[y * w + x];
					raw[o++] = c.r; raw[o++] = c.g; raw[o++] = c.b; raw[o++] = c.a;
				}
			}
			var z = new MemoryStream();
			z.WriteByte(0x78); z.WriteByte(0x9C);
			using (var d = new DeflateStream(z, CompressionMode.Compress, true)) d.Write(raw, 0, raw.Length);
			uint a = 1, b = 0;
			foreach (byte v in raw) { a = (a + v) % 65521; b = (b + a) % 65521; }
			WriteUInt(z, (b << 16) | a);

			var ms = new MemoryStream();
			ms.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
			var ihdr = new MemoryStream();
			WriteUInt(ihdr, (uint)w);
			WriteUInt(ihdr, (uint)h);
			ihdr.Write(new byte[] { 8, 6, 0, 0, 0 }, 0, 5);
			Chunk(ms, "IHDR", ihdr.ToArray());
			Chunk(ms, "IDAT", z.ToArray());
			Chunk(ms, "IEND", new byte[0]);
			return ms.ToArray();
		}

		static int ReadInt(byte[] d, int i) => (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3];

		internal static bool Decode(byte[] data, out int w, out int h, out Color32[] px)
		{
			w = h = 0;
			px = null;
			if (data == null || data.Length < 33 || data[0] != 137 || data[1] != 80 || data[2] != 78 || data[3] != 71) return false;
			w = ReadInt(data, 16);
			h = ReadInt(data, 20);
			int depth = data[24], colorType = data[25], interlace = data[28];
			var idat = new MemoryStream();
			for (int i = 8; i + 8 <= data.Length;)
			{
				int len = ReadInt(data, i);
				string type = System.Text.Encoding.ASCII.GetString(data, i + 4, 4);
				if (type == "IDAT") idat.Write(data, i + 8, len);
				if (type == "IEND") break;
				i += 12 + len;
			}
			int channels = colorType == 0 ? 1 : colorType == 4 ? 2 : colorType == 2 ? 3 : colorType == 6 ? 4 : 0;
			if (depth != 8 || channels == 0 || interlace != 0 || idat.Length < 2) return true;
			byte[] raw;
			try
			{
				using (var d = new DeflateStream(new MemoryStream(idat.ToArray(), 2, (int)idat.Length - 2), CompressionMode.Decompress))
				using (var o = new MemoryStream())
				{
					d.CopyTo(o);
					raw = o.ToArray();
				}
			}
			catch (InvalidDataException) { return false; }
			int stride = w * channels;
			if (raw.Length < h * (stride + 1)) return false;
			byte[] prev = new byte[stride], cur = new byte[stride];
			px = new Color32[w * h];
			for (int y = 0; y < h; y++)
			{
				int filter = raw[y * (stride + 1)];
				Buffer.BlockCopy(raw, y * (stride + 1) + 1, cur, 0, stride);
				for (int i = 0; i < stride; i++)
				{
					int left = i >= channels ? cur[i - channels] : 0, up = prev[i], ul = i >= channels ? prev[i - channels] : 0;
					int add = filter == 1 ? left : filter == 2 ? up : filter == 3 ? (left + up) / 2 : filter == 4 ? Paeth(left, up, ul) : 0;
					cur[i] = (byte)(cur[i] + add);
				}
				for (int x = 0; x < w; x++)
				{
					int k = x * channels;
					Color32 c = channels == 1 ? new Color32(cur[k], cur[k], cur[k], 255)
						: channels == 2 ? new Color32(cur[k], cur[k], cur[k], cur[k + 1])
						: channels == 3 ? new Color32(cur[k], cur[k + 1], cur[k + 2], 255)
						: new Color32(cur[k], cur[k + 1], cur[k + 2], cur[k + 3]);
					px[(h - 1 - y) * w + x] = c;
				}
				var t = prev; prev = cur; cur = t;
			}
			return true;
		}
		static int Paeth(int a, int b, int c)
		{
			int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
			return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
		}
	}

	public class RenderTexture : Texture
	{
		Color32[] buffer;
		public static RenderTexture active { get; set; }
		public int depth { get; set; }
		public RenderTexture(int width, int height, int depth)
		{
			w = width;
			h = height;
			this.depth = depth;
		}
		internal void Fill(Color32 c)
		{
			buffer = new Color32[w * h];
			for (int i = 0; i < buffer.Length; i++) buffer[i] = c;
		}
		internal Color32 Get(int x, int y) =>
			buffer != null && x >= 0 && y >= 0 && x < w && y < h ? buffer[y * w + x] : new Color32(0, 0, 0, 255);
	}

	public sealed class Sprite : Object
	{
		public Texture2D texture { get; private set; }
		public Rect rect { get; private set; }
		public Vector2 pivot { get; private set; }

		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
			new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), name = texture?.name ?? "" };
	}

	public sealed class Shader : Object
	{
		Shader(string name) { this.name = name; }
		static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
		/// <summary>
		/// An unknown name gives a new Shader with that name, unlike Unity, which returns null when
		/// no such shader exists; here one name always gives the same instance.
		/// </summary>
		public static Shader Find(string name)
		{
			lock (shaders)
			{
				if (!shaders.TryGetValue(name, out var s)) shaders[name] = s = new Shader(name);
				return s;
			}
		}
	}

	// A material keeps the properties set on it by name.
	public class Material : Object
	{
		[NonSerialized] Dictionary<string, object> props = new Dictionary<string, object>();
		public Shader shader { get; set; }

		public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
		public Material(Material source)
		{
			shader = source.shader;
			name = source.name;
			props = new Dictionary<string, object>(source.props);
		}
		Material() { }
		internal Material Copy() => new Material(this);

		public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
		public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

		T Get<T>(string n, T fallback) => props.TryGetValue(n, out var v) && v is T t ? t : fallback;
		public void SetColor(string n, Color c) => props[n] = c;
		public Color GetColor(string n) => Get(n, n == "_Color" ? Color.white : Color.clear);
		public void SetFloat(string n, float v) => props[n] = v;
		public void SetInt(string n, int v) => props[n] = (float)v;
		public void SetTexture(string n, Texture t) => props[n] = t;
		public Texture GetTexture(string n) => Get<Texture>(n, null);
	}

	public sealed class Mesh : Object
	{
		Vector3[] m_Vertices = new Vector3[0], m_Normals = new Vector3[0];
		Vector2[] m_Uv = new Vector2[0];
		int[] m_Triangles = new int[0];
		public Mesh() { name = ""; }
		public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set => m_Vertices = (Vector3[])(value ?? new Vector3[0]).Clone(); }
		public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = (Vector3[])(value ?? new Vector3[0]).Clone(); }
		public Vector2[] uv { get => (Vector2[])m_Uv.Clone(); set => m_Uv = (Vector2[])(value ?? new Vector2[0]).Clone(); }
		public int[] triangles { get => (int[])m_Triangles.Clone(); set => m_Triangles = (int[])(value ?? new int[0]).Clone(); }
		public Bounds bounds { get; set; }
		public void Clear()
		{
			m_Vertices = new Vector3[0]; m_Normals = new Vector3[0]; m_Uv = new Vector2[0]; m_Triangles = new int[0];
		}
		public void RecalculateBounds()
		{
			if (m_Vertices.Length == 0) { bounds = new Bounds(); return; }
			var b = new Bounds(m_Vertices[0], Vector3.zero);
			foreach (var v in m_Vertices) b.Encapsulate(v);
			bounds = b;
		}
		public void RecalculateNormals()
		{
			var n = new Vector3[m_Vertices.Length];
			for (int i = 0; i + 2 < m_Triangles.Length; i += 3)
			{
				int a = m_Triangles[i], b = m_Triangles[i + 1], c = m_Triangles[i + 2];
				Vector3 f = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
				n[a] += f; n[b] += f; n[c] += f;
			}
			for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
			m_Normals = n;
		}
	}

	public struct Ray
	{
		Vector3 m_Origin, m_Direction;
		public Ray(Vector3 origin, Vector3 direction) { m_Origin = origin; m_Direction = direction.normalized; }
		public Vector3 origin { get => m_Origin; set => m_Origin = value; }
		public Vector3 direction { get => m_Direction; set => m_Direction = value.normalized; }
	}

	public static class Screen
	{
		/// <summary>
		/// Writable and starting at 1920 by 1080 in this stub; in Unity width and height are
		/// read-only and report the real window.
		/// </summary>
		public static int width { get; set; } = 1920;
		public static int height { get; set; } = 1080;
		public static bool fullScreen { get; set; }
		/// <summary>
		/// Takes effect at once and ignores preferredRefreshRate; Unity applies the change only
		/// when the current frame has finished.
		/// </summary>
		public static void SetResolution(int w, int h, bool fullscreen, int preferredRefreshRate) { width = w; height = h; fullScreen = fullscreen; }
	}

	public struct Resolution
	{
		public int width { get; set; }
		public int height { get; set; }
		public int refreshRate { get; set; }
	}

	public static class RenderSettings
	{
		public static Material skybox { get; set; }
	}

	public class Camera : Behaviour
	{
		public float fieldOfView = 60f;
		public bool orthographic;
		public float orthographicSize = 5f;
		public int cullingMask = -1;
		public Color backgroundColor = new Color(0.192f, 0.302f, 0.475f, 0f);
		public DepthTextureMode depthTextureMode;
		public RenderTexture targetTexture;

		public static Camera main => Engine.FindObjects(typeof(Camera), false).Cast<Camera>().FirstOrDefault(c => c.enabled && c.tag == "MainCamera");
		public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
		public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
		public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;

		/// <summary>
		/// With no targetTexture nothing happens here, where Unity would draw to the screen.
		/// </summary>
		public void Render() => targetTexture?.Fill(backgroundColor);

		// Perspective (or orthographic) projection of the camera's view, in pixels from the bottom left.
		public Vector3 WorldToScreenPoint(Vector3 p)
		{
			Vector3 v = transform.InverseTransformPoint(p);
			Vector3 l = Vector3.Scale(v, transform.lossyScale);
			Vector2 half = HalfExtents(l.z);
			return new Vector3((l.x / half.x * 0.5f + 0.5f) * pixelWidth, (l.y / half.y * 0.5f + 0.5f) * pixelHeight, l.z);
		}
		public Ray ScreenPointToRay(Vector3 s)
		{
			float nx = s.x / pixelWidth * 2f - 1f, ny = s.y / pixelHeight * 2f - 1f;
			Quaternion r = transform.rotation;
			if (orthographic)
			{
				Vector2 half = HalfExtents(1f);
				return new Ray(transform.position + r * new Vector3(nx * half.x, ny * half.y, 0f), r * Vector3.forward);
			}
			Vector2 h = HalfExtents(1f);
			return new Ray(transform.position, r * new Vector3(nx * h.x, ny * h.y, 1f));
		}
		Vector2 HalfExtents(float distance)
		{
			float hh = orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * distance;
			if (hh == 0f) hh = 1E-6f;
			return new Vector2(hh * aspect, hh);
		}
	}

	public class Light : Behaviour
	{
		public LightType type = LightType.Directional;
		public Color color = Color.white;
		public float intensity = 1f;
		public float range = 10f;
		public float bounceIntensity = 1f;
		public int cullingMask = -1;
		public Texture cookie;
	}

	public class Renderer : Component
	{
		[SerializeField] Material[] m_Materials = new Material[0];
		[NonSerialized] bool instanced;
		public bool enabled = true;
		public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
		/// <summary>
		/// A zero-size box at the transform's position, while Unity's renderer bounds enclose the
		/// drawn geometry in world space.
		/// </summary>
		public Bounds bounds => new Bounds(transform.position, Vector3.zero);

		public Material sharedMaterial
		{
			get => m_Materials.Length > 0 ? m_Materials[0] : null;
			set { if (m_Materials.Length == 0) m_Materials = new Material[1]; m_Materials[0] = value; instanced = false; }
		}
		// Like Unity, reading material(s) gives this renderer its own copies of the shared materials.
		public Material material
		{
			get { Instance(); return m_Materials.Length > 0 ? m_Materials[0] : null; }
			set => sharedMaterial = value;
		}
		public Material[] materials
		{
			get { Instance(); return (Material[])m_Materials.Clone(); }
			set { m_Materials = (Material[])value.Clone(); instanced = true; }
		}
		void Instance()
		{
			if (instanced) return;
			instanced = true;
			for (int i = 0; i < m_Materials.Length; i++)
				if (m_Materials[i] != null) m_Materials[i] = m_Materials[i].Copy();
		}
	}
	public class MeshRenderer : Renderer { }
	public class SkinnedMeshRenderer : Renderer
	{
		[SerializeField] float[] blendShapeWeights = new float[0];
		public Mesh sharedMesh;
		public float GetBlendShapeWeight(int index) => index < blendShapeWeights.Length ? blendShapeWeights[index] : 0f;
		public void SetBlendShapeWeight(int index, float value)
		{
			if (index >= blendShapeWeights.Length) Array.Resize(ref blendShapeWeights, index + 1);
			blendShapeWeights[index] = value;
		}
	}
	public class TrailRenderer : Renderer
	{
		public bool emitting = true;
	}
	public class LineRenderer : Renderer
	{
		[SerializeField] Vector3[] positions = new Vector3[0];
		public float startWidth = 1f, endWidth = 1f;
		public Color startColor = Color.white, endColor = Color.white;
		public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
		public void SetPositions(Vector3[] p)
		{
			for (int i = 0; i < positions.Length && i < p.Length; i++) positions[i] = p[i];
		}
	}

	public class MeshFilter : Component
	{
		[SerializeField] Mesh m_Mesh;
		[NonSerialized] bool instanced;
		public Mesh sharedMesh { get => m_Mesh; set { m_Mesh = value; instanced = false; } }
		// Like Unity, reading mesh gives this filter its own copy of the shared mesh.
		public Mesh mesh
		{
			get
			{
				if (!instanced && m_Mesh != null) { m_Mesh = Object.Instantiate(m_Mesh); instanced = true; }
				return m_Mesh;
			}
			set { m_Mesh = value; instanced = true; }
		}
	}

	public class Canvas : Behaviour
	{
	}

	public sealed class CanvasGroup : Behaviour
	{
		public float alpha = 1f;
		public bool interactable = true;
	}

	[Serializable]
	public struct GradientColorKey
	{
		public Color color;
		public float time;
		public GradientColorKey(Color col, float time) { color = col; this.time = time; }
	}
	[Serializable]
	public struct GradientAlphaKey
	{
		public float alpha, time;
		public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
	}
	[Serializable]
	public class Gradient
	{
		public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
		public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
		public Color Evaluate(float time)
		{
			Color c = Color.white;
			if (colorKeys.Length > 0)
			{
				var keys = colorKeys.OrderBy(k => k.time).ToArray();
				c = Lerp(keys.Select(k => k.time).ToArray(), i => keys[i].color, time, Color.LerpUnclamped);
			}
			if (alphaKeys.Length > 0)
			{
				var keys = alphaKeys.OrderBy(k => k.time).ToArray();
				c.a = Lerp(keys.Select(k => k.time).ToArray(), i => keys[i].alpha, time, Mathf.LerpUnclamped);
			}
			return c;
		}
		static T Lerp<T>(float[] times, Func<int, T> value, float t, Func<T, T, float, T> lerp)
		{
			if (t <= times[0]) return value(0);
			for (int i = 1; i < times.Length; i++)
				if (t <= times[i]) return lerp(value(i - 1), value(i), (t - times[i - 1]) / Mathf.Max(1E-6f, times[i] - times[i - 1]));
			return value(times.Length - 1);
		}
	}

	public class ParticleSystem : Component
	{
		[SerializeField] float rateOverTimeValue = 10f;
		[SerializeField] bool emissionEnabled = true;
		[NonSerialized] bool playing;
		public bool isPlaying => playing;
		public void Play() => Play(true);
		/// <summary>
		/// Only sets a flag: no particles are spawned or simulated in this stub.
		/// </summary>
		public void Play(bool withChildren) { playing = true; if (withChildren) foreach (var p in Children()) p.playing = true; }
		public void Stop() => Stop(true);
		public void Stop(bool withChildren) { playing = false; if (withChildren) foreach (var p in Children()) p.playing = false; }
		IEnumerable<ParticleSystem> Children() => GetComponentsInChildren<ParticleSystem>(true).Where(p => p != this);

		public EmissionModule emission => new EmissionModule(this);
		public struct EmissionModule
		{
			readonly ParticleSystem system;
			internal EmissionModule(ParticleSystem system) { this.system = system; }
			public bool enabled { get => system.emissionEnabled; set => system.emissionEnabled = value; }
			/// <summary>
			/// Only a constant rate is kept: the setter stores value.constant, so the curve and
			/// random-between modes of Unity's MinMaxCurve cannot be represented.
			/// </summary>
			public MinMaxCurve rateOverTime
			{
				get => new MinMaxCurve(system.rateOverTimeValue);
				set => system.rateOverTimeValue = value.constant;
			}
		}
		[Serializable]
		public struct MinMaxCurve
		{
			public float constant;
			public MinMaxCurve(float constant) { this.constant = constant; }
			public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
		}
	}
}

namespace UnityEngine.Rendering
{
	public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}
