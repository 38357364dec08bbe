using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using UnityEngine;

/// <summary>
/// Plays the sounds of the banks by their id. Every sound gets its own source, which is destroyed
/// when it is stopped or, for a sound that does not loop, once it has finished.
/// </summary>
public static class SoundPlayer
{
	public enum EChannelType
	{
		SFX,
		BGM,
		BGS
	}

	public class MissingSoundException : Exception
	{
		public MissingSoundException(string id) : base("No sound has the id " + id) { }
	}

	private class PlayingSound
	{
		public string id;
		public AudioSource source;
	}

	private const float FADE_OUT_TIME = 0.5f;
	private const float RANDOM_PITCH_RANGE = 0.1f;

	private static readonly List<PlayingSound> playingSounds = new List<PlayingSound>();
	private static GameObject sourcesHolder;

	public static float LoadingProgression => SoundLoader.LoadingProgression;
	public static bool IsLoaded => SoundLoader.LoadingProgression >= 1;
	public static string LastLoadedSound => SoundLoader.LastLoadedSound;

	/// <summary>
	/// Reads the sound bank registers and starts loading their sounds. A sound whose id an earlier
	/// register already gave replaces it, so a later bank overrides single sounds. A register reads:
	/// <code>
	/// &lt;soundbank&gt;
	///   &lt;channel type="SFX"&gt;
	///     &lt;sound id="sfx_ui_navigate" path="SOUND/SFX/NAVIGATE.WAV" type="WAV" streamed="false" duplicates="4"/&gt;
	///   &lt;/channel&gt;
	/// &lt;/soundbank&gt;
	/// </code>
	/// type is a channel (SFX, BGM, BGS) or an AudioType; path is a virtual path from the data root;
	/// streamed (default true) and duplicates (default 1) are optional.
	/// </summary>
	public static void LoadSoundsFromXMLs(List<string> xmls)
	{
		var soundsPerChannel = new Dictionary<EChannelType, List<SoundLoader.SoundToLoad>>();
		foreach (string xml in xmls)
		{
			XmlDocument xmlDoc = new XmlDocument();
			xmlDoc.XmlResolver = null;
			xmlDoc.LoadXml(xml);
			foreach (XmlNode channelNode in xmlDoc.SelectNodes("soundbank/channel"))
			{
				var channel = (EChannelType)Enum.Parse(typeof(EChannelType), channelNode.Attributes["type"].Value, true);
				if (!soundsPerChannel.ContainsKey(channel))
				{
					soundsPerChannel[channel] = new List<SoundLoader.SoundToLoad>();
				}

				foreach (XmlNode soundNode in channelNode.SelectNodes("sound"))
				{
					var sound = new SoundLoader.SoundToLoad
					{
						id = soundNode.Attributes["id"].Value,
						path = Extensions.UnifyDirectorySeparators(soundNode.Attributes["path"].Value),
						type = (AudioType)Enum.Parse(typeof(AudioType), soundNode.Attributes["type"].Value, true)
					};
					if (soundNode.Attributes["streamed"] != null)
					{
						sound.shouldBeStreamed = XmlConvert.ToBoolean(soundNode.Attributes["streamed"].Value);
					}
					if (soundNode.Attributes["duplicates"] != null)
					{
						sound.streamDuplicates = XmlConvert.ToByte(soundNode.Attributes["duplicates"].Value);
					}

					foreach (var sounds in soundsPerChannel.Values)
					{
						sounds.RemoveAll(o => o.id == sound.id);
					}
					soundsPerChannel[channel].Add(sound);
				}
			}
		}

		Game.i.StartCoroutine(SoundLoader.IELoadSounds(soundsPerChannel));
	}

	/// <summary>
	/// Plays a sound that is heard the same everywhere. Sounds of the BGM and BGS banks always loop.
	/// </summary>
	public static AudioSource Play(string id, EChannelType channel = EChannelType.SFX, float volume = 1, float pitch = 1, bool loop = false)
	{
		return CreateSource(id, null, channel, volume, pitch, loop, 0);
	}

	/// <summary>
	/// Plays a sound in the world, at the given position.
	/// </summary>
	public static AudioSource PlayAtPosition(string id, Vector3 position, EChannelType channel = EChannelType.SFX, float volume = 1, bool randomPitch = false)
	{
		AudioSource source = CreateSource(id, null, channel, volume, GetPitch(randomPitch), false, 1);
		source.transform.position = position;
		return source;
	}

	/// <summary>
	/// Plays a sound in the world that follows the given transform, until it is stopped or the
	/// transform is destroyed.
	/// </summary>
	public static AudioSource PlaySoundAttached(string id, Transform parent, EChannelType channel = EChannelType.SFX, float volume = 1, bool randomPitch = false, bool loop = false)
	{
		return CreateSource(id, parent, channel, volume, GetPitch(randomPitch), loop, 1);
	}

	/// <summary>
	/// Plays a sound once on a source that the caller owns, over what it may already be playing.
	/// </summary>
	public static void PlaySoundOnSource(string id, AudioSource source, EChannelType channel, float volume = 1, bool randomPitch = false)
	{
		AudioClip clip = PickClip(FindSound(id));
		source.pitch = GetPitch(randomPitch);
		// With sound disabled the clips were never loaded.
		if (clip != null)
		{
			source.PlayOneShot(clip, volume * GetChannelVolume(channel));
		}
	}

	public static bool IsPlaying(string id)
	{
		return playingSounds.Exists(o => o.id == id && IsAlive(o));
	}

	public static void StopSound(string id)
	{
		foreach (PlayingSound playingSound in playingSounds.FindAll(o => o.id == id))
		{
			Stop(playingSound);
		}
	}

	/// <summary>
	/// Stops the source and destroys it, at once or after fading it out.
	/// </summary>
	public static void StopSound(AudioSource source, bool fade = false)
	{
		PlayingSound playingSound = playingSounds.Find(o => o.source == source);
		if (playingSound == null)
		{
			return;
		}

		if (fade)
		{
			playingSounds.Remove(playingSound);
			Game.i.StartCoroutine(FadeOutAndDestroy(source));
		}
		else
		{
			Stop(playingSound);
		}
	}

	private static AudioSource CreateSource(string id, Transform parent, EChannelType channel, float volume, float pitch, bool loop, float spatialBlend)
	{
		Sound sound = FindSound(id);
		ForgetFinishedSounds();

		if (sourcesHolder == null)
		{
			sourcesHolder = new GameObject("SOUNDS");
			UnityEngine.Object.DontDestroyOnLoad(sourcesHolder);
		}

		GameObject sourceObject = new GameObject(id);
		sourceObject.transform.parent = parent != null ? parent : sourcesHolder.transform;
		sourceObject.transform.localPosition = Vector3.zero;

		AudioSource source = sourceObject.AddComponent<AudioSource>();
		source.clip = PickClip(sound);
		source.volume = volume * GetChannelVolume(channel);
		source.pitch = pitch;
		source.loop = loop || sound.loop;
		source.spatialBlend = spatialBlend;
		source.Play();

		playingSounds.Add(new PlayingSound { id = id, source = source });
		return source;
	}

	private static Sound FindSound(string id)
	{
		Sound sound = Game.i.library.sounds.Find(o => o.name == id);
		if (sound == null)
		{
			throw new MissingSoundException(id);
		}
		return sound;
	}

	/// <summary>
	/// A streamed clip plays on one source at a time, so the first copy that no source is playing
	/// is taken. When all are busy, or sound is disabled, the first slot is taken.
	/// </summary>
	private static AudioClip PickClip(Sound sound)
	{
		if (sound.clips.Length == 0)
		{
			return null;
		}

		foreach (AudioClip clip in sound.clips)
		{
			if (clip != null && !playingSounds.Exists(o => IsAlive(o) && o.source.clip == clip))
			{
				return clip;
			}
		}
		return sound.Clip;
	}

	private static float GetChannelVolume(EChannelType channel)
	{
		return channel == EChannelType.BGM ? Game.options.AdjustedMusicVolume : Game.options.sfxVolume;
	}

	private static float GetPitch(bool randomPitch)
	{
		return randomPitch ? UnityEngine.Random.Range(1 - RANDOM_PITCH_RANGE, 1 + RANDOM_PITCH_RANGE) : 1;
	}

	private static void Stop(PlayingSound playingSound)
	{
		playingSounds.Remove(playingSound);
		if (playingSound.source != null)
		{
			playingSound.source.Stop();
			UnityEngine.Object.Destroy(playingSound.source.gameObject);
		}
	}

	/// <summary>
	/// A looping sound lasts until it is stopped; any other lasts while its source plays.
	/// </summary>
	private static bool IsAlive(PlayingSound playingSound)
	{
		return playingSound.source != null && (playingSound.source.loop || playingSound.source.isPlaying);
	}

	/// <summary>
	/// Sources destroyed with their parent are dropped, and sounds that played once and ended are
	/// destroyed.
	/// </summary>
	private static void ForgetFinishedSounds()
	{
		foreach (PlayingSound playingSound in playingSounds.FindAll(o => !IsAlive(o)))
		{
			Stop(playingSound);
		}
	}

	private static IEnumerator FadeOutAndDestroy(AudioSource source)
	{
		float startVolume = source.volume;
		for (float time = 0; time < FADE_OUT_TIME && source != null; time += Time.deltaTime)
		{
			source.volume = startVolume * (1 - time / FADE_OUT_TIME);
			yield return null;
		}

		if (source != null)
		{
			UnityEngine.Object.Destroy(source.gameObject);
		}
	}
}
