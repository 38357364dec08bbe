/*
 * Loads every sound listed per channel into the library's sound list, as a coroutine that reports
 * progress through LoadingProgression and LastLoadedSound. Each entry becomes one Sound, and its
 * clips are loaded one after another by LoadClip, an async web request on a resolved virtual path.
 * The coroutine waits frame by frame for a completion flag before taking each result. Failures are
 * logged inside LoadClip and leave a null clip rather than stopping the loop.
 */
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

public static class SoundLoader
{
    public class SoundToLoad
    {
        public string path;

        /// <summary>
        /// Used to simplify overrides.
        /// The id that's used to find is sound, for example "shop-pickup"
        /// </summary>
        public string id;
        public AudioType type;
        public bool shouldBeStreamed = true;
        /// <summary>
        /// Number of clips loaded for the entry; zero leaves the Sound with an empty clip array.
        /// </summary>
        public byte streamDuplicates = 1;
    }

    public static IEnumerator IELoadSounds(Dictionary<SoundPlayer.EChannelType, List<SoundToLoad>> soundsPerChannel)
    {
        LoadingProgression = 0;
        Game.i.library.sounds.Clear();
        WaitForEndOfFrame frame = new WaitForEndOfFrame();
        while (Disk.IsBuildingContent) yield return frame;
        
        // Prepare for loading progress reporting
        var soundCount = 0;
        foreach (var channel in soundsPerChannel.Keys)
        {
            foreach (var unused in soundsPerChannel[channel])
            {
                soundCount++;
            }
        }
        
        var currentSound = 0;
        foreach (var channel in soundsPerChannel.Keys)
        {
            foreach (var soundToLoad in soundsPerChannel[channel])
            {
                // Only entries on the BGM and BGS channels loop.
                var sound = new Sound
                {
                    name = soundToLoad.id,
                    loop = channel == SoundPlayer.EChannelType.BGM || channel == SoundPlayer.EChannelType.BGS,
                    isStreamed = soundToLoad.shouldBeStreamed
                };

                sound.clips = new AudioClip[soundToLoad.streamDuplicates];
                for (var i = 0; i < sound.clips.Length; i++)
                {
                    // With sound disabled no clip is requested, but the Sound is still added with
                    // null clips and progress still advances.
                    if (!Game.i.disableSound)
                    {
                        // Labels read channel/id for the first copy and add :2, :3 for later
                        // copies, for example BGM/shop-pickup:2.
                        LastLoadedSound = $"{channel}/{soundToLoad.id}{(i > 0 ? $":{i + 1}" : string.Empty)}";
                        
                        var isFinished = false;
                        // The callback sets the flag through the main thread dispatcher, so the
                        // coroutine sees the flag change only on the main thread.
                        var clipTask = LoadClip(soundToLoad, soundToLoad.shouldBeStreamed,
                            () => { UnityMainThreadDispatcher.Instance().Enqueue(() => isFinished = true); });

                        while (!isFinished)
                        {
                            yield return frame;
                        }

                        yield return frame;

                        // Result blocks until the task completes if it has not yet done so.
                        var clip = clipTask.Result;
                        if (clip != null) clip.name = $"{soundToLoad.id}_{i + 1}";
                        sound.clips[i] = clip;
                    }
                }
                
                Game.i.library.sounds.Add(sound);
                currentSound++;
                // For example, with four sounds in total, the third finished sound sets progress
                // to 0.75.
                LoadingProgression = currentSound / (float)soundCount;
            }
        }
    }

    private static async Task<AudioClip> LoadClip(SoundToLoad sound, bool streamAudio, System.Action then)
    {
        AudioClip clip = null;
        LowDebug.Log($"Loading {sound.path} of type {sound.type} (streamed? {streamAudio})...");
        try
        {
			using (var downloadHandler = new DownloadHandlerAudioClip(VirtualFileSystem.Resolve(sound.path), sound.type))
			{
				downloadHandler.compressed = false;
				downloadHandler.streamAudio = streamAudio;
				
	            using (var uwr = new UnityWebRequest(VirtualFileSystem.Resolve(sound.path), UnityWebRequest.kHttpVerbGET, downloadHandler, null))
	            {
	                uwr.SendWebRequest();
	                
	                while (!uwr.isDone) await Task.Delay(5);

	                if (uwr.isNetworkError || uwr.isHttpError)
	                {
	                    LowDebug.LogError(uwr.error ?? string.Empty);
	                }
	                else
	                {
	                    clip = DownloadHandlerAudioClip.GetContent(uwr);
	                }
	            }
			}
        }
        catch (System.Exception e)
        {
            LowDebug.LogError($"{e.Message}\n{e.StackTrace}");
        }
        
        // Runs after success, error or exception alike, so the waiting coroutine is released in
        // each case.
        then?.Invoke();
        return clip;
    }
    
    public static string LastLoadedSound { get; private set; } = string.Empty;
    
    public static float LoadingProgression { get; private set; } = 0;
}
