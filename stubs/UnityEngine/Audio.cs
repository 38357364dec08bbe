// Stand-in for the Unity engine (UnityEngine.AudioModule, UnityWebRequestModule): audio clips and
// sources, and UnityWebRequest with DownloadHandlerAudioClip. Plain: nothing is heard. A clip is read
// from its file (its length from the WAV or Ogg Vorbis header); a source that plays is isPlaying until
// Stop, or until its clip's length has passed in game time when it doesn't loop.
// UnityWebRequest reads local files (paths or file:// URIs), synchronously.
using System;
using System.IO;

namespace UnityEngine
{
	public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }
	public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

	public sealed class AudioClip : Object
	{
		public float length { get; internal set; }
		public int frequency { get; internal set; } = 44100;
		public int channels { get; internal set; } = 2;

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
		/// <summary>
		/// Stored as given here; Unity clamps an AudioSource's volume to the range 0 to 1.
		/// </summary>
		public float volume = 1f;
		public float pitch = 1f;
		public bool loop;
		public float spatialBlend;
		public float spread;
		public float dopplerLevel = 1f;
		public float minDistance = 1f;
		public float maxDistance = 500f;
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
		public void Play()
		{
			playing = clip != null;
			startedAt = Time.time;
		}
		/// <summary>
		/// An empty body in this stub, so nothing changes and isPlaying stays as it was; Unity
		/// plays the clip once, with its volume scaled by volumeScale.
		/// </summary>
		public void PlayOneShot(AudioClip clip, float volumeScale) { }
		public void Stop() { playing = false; }
	}
}

namespace UnityEngine.Networking
{
	public class DownloadHandler : IDisposable
	{
		internal byte[] bytes;
		internal virtual void Receive(string uri, byte[] data) { bytes = data; }
		public virtual void Dispose() { }
	}

	public sealed class DownloadHandlerAudioClip : DownloadHandler
	{
		AudioClip clip;
		public bool compressed { get; set; }
		public bool streamAudio { get; set; }
		/// <summary>
		/// The url and audioType are ignored here; the clip's format is found from its header
		/// bytes, while Unity decodes the download by the given audioType.
		/// </summary>
		public DownloadHandlerAudioClip(string url, AudioType audioType) { }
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
		internal void Finish() => isDone = true;
	}

	public class UnityWebRequest : IDisposable
	{
		public const string kHttpVerbGET = "GET";

		public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }

		public string url { get; set; }
		public string method { get; set; }
		public DownloadHandler downloadHandler { get; set; }
		public bool isDone { get; private set; }
		public string error { get; private set; }
		public long responseCode { get; private set; }
		public Result result { get; private set; }
		public bool isNetworkError => result == Result.ConnectionError;
		public bool isHttpError => result == Result.ProtocolError;

		/// <summary>
		/// The uploadHandler is ignored, and SendWebRequest reads the file whatever method is set;
		/// Unity sends the request with that method and upload body.
		/// </summary>
		public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, object uploadHandler)
		{
			this.url = url;
			this.method = method;
			this.downloadHandler = downloadHandler;
		}

		public UnityWebRequestAsyncOperation SendWebRequest()
		{
			var op = new UnityWebRequestAsyncOperation { webRequest = this };
			try
			{
				string path = url.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? new Uri(url).LocalPath : url;
				byte[] data = File.ReadAllBytes(path);
				responseCode = 200;
				result = Result.Success;
				downloadHandler?.Receive(url, data);
			}
			catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is UriFormatException || e is ArgumentException || e is NotSupportedException)
			{
				error = e is FileNotFoundException || e is DirectoryNotFoundException ? "Cannot connect to destination host" : e.Message;
				result = Result.ConnectionError;
			}
			isDone = true;
			op.Finish();
			return op;
		}
		public void Dispose() => downloadHandler?.Dispose();
	}
}
