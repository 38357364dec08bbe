/*
 * Player options for volume, language, text hinting, anti-aliasing, shadows and screen mode;
 * RefreshScreen applies the stored resolution.
 */
using System;
using ObvoTia.Shared;
using UnityEngine;

[Serializable]
public class Options
{
	public float sfxVolume = 1f;
	public float musicVolume = 0.6f;

	/// <summary>
	/// Music plays at 80 percent of the slider value, so the default 0.6 gives 0.48.
	/// </summary>
	public float AdjustedMusicVolume => musicVolume * .8f;

	public string languageName = null;

	public bool useHinting = true;

	public int preMultipliedAntiAliasing = 0;

	public ShadowQuality shadowQuality;

	[NonSerialized] public Resolution resolution = new Resolution() { width = 1024, height = 768, refreshRate = 60 };

	public bool useFullScreen;

	public void RefreshScreen()
	{
		// Any non-positive width, height or refresh rate falls back to 1024x768 at 60 Hz before
		// the screen is set.
		if (resolution.width <= 0 || resolution.height <= 0 || resolution.refreshRate <= 0)
		{
			resolution = GetDefaultResolution();
		}
			
		LowDebug.Log("Setting screen to " + resolution.width + "x" + resolution.height + " fullscreen?" + useFullScreen + " at " + resolution.refreshRate + "hZ");
		Screen.SetResolution(resolution.width, resolution.height, useFullScreen, resolution.refreshRate);
	}

	public Resolution GetDefaultResolution()
	{
		return new Resolution() { width = 1024, height = 768, refreshRate = 60 };
	}
}
