// Stand-in for the Unity engine (UnityEngine.AudioModule, UnityWebRequestModule): audio clips and
// sources, and UnityWebRequest with DownloadHandlerAudioClip. Plain: nothing is heard. A clip is read
// from its file (its length from the WAV or Ogg Vorbis header); a source that plays is isPlaying until
// Stop, or until its clip's length has passed in game time when it doesn't loop.
// UnityWebRequest reads local files (paths or file:// URIs) and fetches http(s) URIs, synchronously.
using System;
using System.IO;
using System.Net;

namespace UnityEngine
{
	public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }
	public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

	public sealed class AudioClip : Object
	{
		public float length { get; internal set; }
		public int frequency { get; internal set; } = 44100;
		public int channels { get; internal set; } = 2;
		public int samples => (int)(length * frequency);
		public bool LoadAudioData() => true;

		public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
			new AudioClip { name = name, channels = channels, frequency = frequency, length = frequency > 0 ? (float)lengthSamples / frequency : 0f };

		// Reads the length from a RIFF/WAVE or Ogg Vorbis file; other formats give a length of 0.
		internal static AudioClip FromBytes(string name, byte[] d)
		{
			var clip = new AudioClip { name = name };
			try
			{
				if (d.Length >= 12 && d[0] == 'R' && d[1] == 'I' && d[2] == 'F' && d[3] == 'F')
				{
					int byteRate = 0;
					for (int i = 12; i + 8 <= d.Length;)
					{
						string id = System.Text.Encoding.ASCII.GetString(d, i, 4);
						int size = BitConverter.ToInt32(d, i + 4);
						if (id == "fmt ")
						{
							clip.channels = BitConverter.ToInt16(d, i + 10);
							clip.frequency = BitConverter.ToInt32(d, i + 12);
							byteRate = BitConverter.ToInt32(d, i + 16);
						}
						else if (id == "data" && byteRate > 0)
						{
							clip.length = (float)Math.Min(size, d.Length - i - 8) / byteRate;
							break;
						}
						i += 8 + size + (size & 1);
					}
				}
				else if (d.Length >= 58 && d[0] == 'O' && d[1] == 'g' && d[2] == 'g' && d[3] == 'S')
				{
					clip.channels = d[39];
					clip.frequency = BitConverter.ToInt32(d, 40);
					for (int i = d.Length - 14; i >= 0; i--)
						if (d[i] == 'O' && d[i + 1] == 'g' && d[i + 2] == 'g' && d[i + 3] == 'S')
						{
							long granule = BitConverter.ToInt64(d, i + 6);
							if (clip.frequency > 0) clip.length = (float)granule / clip.frequency;
							break;
						}
				}
			}
			catch (ArgumentException) { }
			return clip;
		}
	}

	public sealed class AudioSource : Behaviour
	{
		public AudioClip clip;
		public float volume = 1f;
		public float pitch = 1f;
		public bool loop;
		public bool mute;
		public bool playOnAwake = true;
		public float spatialBlend;
		public float spread;
		public float dopplerLevel = 1f;
		public float minDistance = 1f;
		public float maxDistance = 500f;
		public int priority = 128;
		public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;
		[NonSerialized] bool playing;
		[NonSerialized] float startedAt;

		public bool isPlaying
		{
			get
			{
				if (playing && !loop && clip != null && Time.time - startedAt >= clip.length / Mathf.Max(Mathf.Abs(pitch), 0.01f))
					playing = false;
				return playing && !destroyed;
			}
		}
		public float time
		{
			get
			{
				if (!isPlaying || clip == null || clip.length <= 0f) return 0f;
				float t = (Time.time - startedAt) * Mathf.Abs(pitch);
				return loop ? t % clip.length : Mathf.Min(t, clip.length);
			}
			set => startedAt = Time.time - value / Mathf.Max(Mathf.Abs(pitch), 0.01f);
		}
		public void Play()
		{
			playing = clip != null;
			startedAt = Time.time;
		}
		public void Play(ulong delay) => Play();
		public void PlayDelayed(float delay) => Play();
		public void PlayOneShot(AudioClip clip) { }
		public void PlayOneShot(AudioClip clip, float volumeScale) { }
		public void Stop() { playing = false; }
		public void Pause() { playing = false; }
		public void UnPause() { playing = clip != null; }
		public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f) { }
	}

	public class AudioListener : Behaviour
	{
		public static float volume { get; set; } = 1f;
		public static bool pause { get; set; }
	}
}

namespace UnityEngine.Networking
{
	public class DownloadHandler : IDisposable
	{
		internal byte[] bytes;
		public byte[] data => bytes;
		public string text => bytes == null ? null : System.Text.Encoding.UTF8.GetString(bytes);
		public bool isDone { get; internal set; }
		internal virtual void Receive(string uri, byte[] data) { bytes = data; isDone = true; }
		public virtual void Dispose() { }
	}

	public class DownloadHandlerBuffer : DownloadHandler { }

	public sealed class DownloadHandlerAudioClip : DownloadHandler
	{
		readonly AudioType type;
		AudioClip clip;
		public bool compressed { get; set; }
		public bool streamAudio { get; set; }
		public AudioClip audioClip => clip;
		public DownloadHandlerAudioClip(string url, AudioType audioType) { type = audioType; }
		public DownloadHandlerAudioClip(Uri uri, AudioType audioType) { type = audioType; }
		internal override void Receive(string uri, byte[] data)
		{
			base.Receive(uri, data);
			clip = AudioClip.FromBytes(Path.GetFileNameWithoutExtension(uri), data);
		}
		public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.clip;
	}

	public class UnityWebRequestAsyncOperation : AsyncOperation
	{
		public UnityWebRequest webRequest { get; internal set; }
		internal void Finish() => Complete();
	}

	public class UnityWebRequest : IDisposable
	{
		public const string kHttpVerbGET = "GET";
		public const string kHttpVerbPOST = "POST";
		public const string kHttpVerbPUT = "PUT";
		public const string kHttpVerbDELETE = "DELETE";
		public const string kHttpVerbHEAD = "HEAD";

		public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }

		public string url { get; set; }
		public string method { get; set; }
		public DownloadHandler downloadHandler { get; set; }
		public bool disposeDownloadHandlerOnDispose { get; set; } = true;
		public int timeout { get; set; }
		public bool isDone { get; private set; }
		public string error { get; private set; }
		public long responseCode { get; private set; }
		public Result result { get; private set; }
		public bool isNetworkError => result == Result.ConnectionError;
		public bool isHttpError => result == Result.ProtocolError;
		public float downloadProgress => isDone ? 1f : 0f;

		public UnityWebRequest() { }
		public UnityWebRequest(string url) : this(url, kHttpVerbGET) { }
		public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
		public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, object uploadHandler)
			: this(url, method) { this.downloadHandler = downloadHandler; }
		public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);

		public UnityWebRequestAsyncOperation SendWebRequest()
		{
			var op = new UnityWebRequestAsyncOperation { webRequest = this };
			try
			{
				byte[] data;
				if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
				{
					using (var client = new WebClient()) data = client.DownloadData(url);
				}
				else
				{
					string path = url.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? new Uri(url).LocalPath : url;
					data = File.ReadAllBytes(path);
				}
				responseCode = 200;
				result = Result.Success;
				downloadHandler?.Receive(url, data);
			}
			catch (WebException e) when (e.Response is HttpWebResponse r)
			{
				responseCode = (long)r.StatusCode;
				error = "HTTP/1.1 " + responseCode + " " + r.StatusDescription;
				result = Result.ProtocolError;
			}
			catch (Exception e) when (e is IOException || e is WebException || e is UnauthorizedAccessException || e is UriFormatException || e is ArgumentException || e is NotSupportedException)
			{
				error = e is FileNotFoundException || e is DirectoryNotFoundException ? "Cannot connect to destination host" : e.Message;
				result = Result.ConnectionError;
			}
			isDone = true;
			op.Finish();
			return op;
		}
		public void Abort() { }
		public void Dispose()
		{
			if (disposeDownloadHandlerOnDispose) downloadHandler?.Dispose();
		}
	}
}
