/*
 * Picks and plays looping background music each frame from the game's state: a front-end track
 * with a credits track crossfaded against it in menus, and an environment-specific track in the
 * editor or during a race. currentlyPlaying holds the name of the main track so the next switch
 * can stop it. The credits track is tracked only through creditsSource. Nothing runs until
 * SoundPlayer reports loading complete, and a MissingSoundException ends the frame quietly, so the
 * same switch is tried again next frame.
 */
using DalnoVo;
using ObvoTia.Shared;
using UnityEngine;

public class Jukebox : MonoBehaviour
{

    private string currentlyPlaying = null;


    public string frontEndMusic = "bgm_frontend";
    public string creditsMusic = "bgm_credits";
    public FrontEnd frontEnd;
    /// <summary>
    /// Runs from 0 (front end only) to 1 (credits only), moving at 1 per second, so a full swap
    /// takes one second.
    /// </summary>
    private float menuCreditsCrossFade = 0;

    AudioSource creditsSource;
    AudioSource frontEndSource;

    /// <summary>
    /// Desert and Ice have their own tracks. Any other environment falls back to the city track.
    /// </summary>
    private string raceMusic
    {
        get
        {
            switch (TrackMaster.environment)
            {
                case TrackInfo.EEnvironmentType.Desert:
                    return "bgm_desert_race_day";
                case TrackInfo.EEnvironmentType.Ice:
                    return "bgm_ice_race_day";
            }
            return "bgm_city_race_day";
        }
    }
    private string editorMusic
    {
        get
        {
            switch (TrackMaster.environment)
            {
                case TrackInfo.EEnvironmentType.Desert:
                    return "bgm_desert_editor";
                case TrackInfo.EEnvironmentType.Ice:
                    return "bgm_ice_editor";
            }
            return "bgm_city_editor";
        }
    }

    private void Update()
    {
        if(SoundPlayer.LoadingProgression < 1)
        {
            return;
        }
        try
        {
            // If we're in menu
            if (Game.i.isInMenu)
            {
                // Looked up lazily because it is cleared whenever the game leaves the menu.
                if (frontEnd == null)
                {
                    frontEnd = FindObjectOfType<FrontEnd>();
                }
                if (frontEnd == null)
                {
                    return;
                }

                // Play FrontEnd if it isn't playing
                if (!SoundPlayer.IsPlaying(frontEndMusic))
                {
                    // This may be the front-end track itself if it stopped, or the editor or race
                    // track on return from them.
                    if (currentlyPlaying != null)
                    {
                        SoundPlayer.StopSound(currentlyPlaying);
                    }

                    frontEndSource = SoundPlayer.Play(frontEndMusic, SoundPlayer.EChannelType.BGM, 1, 1, true);
                    currentlyPlaying = frontEndMusic;
                }


                // Play credits, but volume 0 if it isn't playing
                if (!SoundPlayer.IsPlaying(creditsMusic))
                {
                    // It starts silent and keeps looping, so entering the credits only has to
                    // raise its volume.
                    creditsSource = SoundPlayer.Play(creditsMusic, SoundPlayer.EChannelType.BGM, 0, 1, true);
                }

                // Compute crossfade
                if (frontEnd.IsInCredits)
                {
                    // Example: after 0.25 s in credits the value is 0.25, so the front end plays
                    // at 0.75 and the credits at 0.25 of the adjusted music volume.
                    menuCreditsCrossFade = Mathf.Clamp(menuCreditsCrossFade + Time.deltaTime, 0, 1);
                }
                else
                {
                    menuCreditsCrossFade = Mathf.Clamp(menuCreditsCrossFade - Time.deltaTime, 0, 1);
                }

                // Apply crossfade
                if (frontEndSource != null) frontEndSource.volume = (1 - menuCreditsCrossFade) * Game.options.AdjustedMusicVolume;
                if (creditsSource != null) creditsSource.volume = menuCreditsCrossFade * Game.options.AdjustedMusicVolume;
            }
            // If we're in game
            else
            {
                // The credits track is stopped as soon as the game leaves the menu, so a later
                // menu visit starts it afresh.
                if (creditsSource != null)
                {
                    SoundPlayer.StopSound(creditsSource);
                    creditsSource = null;
                }

                frontEnd = null;

                if (Game.i.isInEditor)
                {
                    if (!SoundPlayer.IsPlaying(editorMusic))
                    {
                        if (currentlyPlaying != null)
                        {
                            SoundPlayer.StopSound(currentlyPlaying);
                        }
                        SoundPlayer.Play(editorMusic, SoundPlayer.EChannelType.BGM, 1, 1, true);
                        currentlyPlaying = editorMusic;
                    }
                }
                else if (Game.i.isInGame)
                {
                    // At POST_RACE the race track is stopped once; clearing currentlyPlaying keeps
                    // this from repeating.
                    if (currentlyPlaying != null && Game.race.raceStep == Race.ERaceStep.POST_RACE)
                    {
                        SoundPlayer.StopSound(currentlyPlaying);
                        currentlyPlaying = null;
                    }
                    // The POST_RACE test keeps the track from restarting while results are shown.
                    // A change of environment changes raceMusic, which swaps the track.
                    if (!SoundPlayer.IsPlaying(raceMusic) && Game.race.raceStep != Race.ERaceStep.POST_RACE)
                    {
                        if (currentlyPlaying != null)
                        {
                            SoundPlayer.StopSound(currentlyPlaying);
                        }
                        SoundPlayer.Play(raceMusic, SoundPlayer.EChannelType.BGM, 0.7f, 1, true);
                        currentlyPlaying = raceMusic;
                    }
                    
                }
            }
        }
        catch (SoundPlayer.MissingSoundException)
        {
            return;
        }
    }
}
