/*
 * Drives a Light from TrackMaster's light setting and environment. When either changes, it picks
 * the colour set for the environment, falling back to defaultColors, then sets the colour, cookie
 * and rotation for the light setting. The latest instance is kept in a static field, so other code
 * can query headlight intensity and on/off state through static methods. Those methods read the
 * colour set chosen by the most recent change.
 */
using System;
using System.Collections.Generic;
using ObvoTia.Shared;
using UnityEngine;

public class EnvironmentalLight : MonoBehaviour
{
    [Serializable]
    public struct ColorsPerEnvironment
    {
        public TrackInfo.EEnvironmentType environment;
        public Color32 dayColor;
        public Color32 noonColor;
        public Color32 nightColor;
        public bool enableHeadlightsAtNoon;
        public float headlightsDayIntensity;
        public float headlightsNoonIntensity;
        public float headlightsNightIntensity;
    }

    /// <summary>
    /// Used for any environment without an entry in colorsPerEnvironment.
    /// </summary>
    [SerializeField] private ColorsPerEnvironment defaultColors = new ColorsPerEnvironment()
    {
        dayColor = Color.white,
        nightColor = new Color32(255, 163, 76, 255),
        noonColor = new Color32(117, 114, 173, 255),
        enableHeadlightsAtNoon = false,
        headlightsDayIntensity = 0.25f,
        headlightsNoonIntensity = 0.45f,
        headlightsNightIntensity = 1f
    };
    [SerializeField] private List<ColorsPerEnvironment> colorsPerEnvironment = new List<ColorsPerEnvironment>();
    [SerializeField] private Texture cloudMask;

    /// <summary>
    /// Assigned in Awake; a later instance replaces an earlier one.
    /// </summary>
    private static EnvironmentalLight i;
    private Light light;
    private ColorsPerEnvironment colors;
    /// <summary>
    /// Nullable, so the first Update compares against null, always sees a change and applies the
    /// lighting.
    /// </summary>
    private TrackInfo.ELightSettingType? previousLightSetting;
    private TrackInfo.EEnvironmentType? previousEnvironment;

    void Awake()
    {
        light = GetComponent<Light>();
        i = this;
    }

    void Update()
    {
        if (TrackMaster.lightSetting != previousLightSetting || TrackMaster.environment != previousEnvironment)
        {
            // The static headlight getters read this field too, so they reflect the last applied
            // environment.
            colors = GetColorForEnvironment(TrackMaster.environment);

            switch (TrackMaster.lightSetting)
            {
                case TrackInfo.ELightSettingType.DAY:
                    light.cookie = cloudMask;
                    light.color = colors.dayColor;
                    transform.eulerAngles = new Vector3(70, 60, 0);
                    break;
                case TrackInfo.ELightSettingType.NIGHT:
                    light.cookie = null;
                    light.color = colors.nightColor;
                    transform.eulerAngles = new Vector3(66, 20, 0);
                    break;
                case TrackInfo.ELightSettingType.NOON:
                    light.cookie = cloudMask;
                    light.color = colors.noonColor;
                    transform.eulerAngles = new Vector3(40, 40, 0);
                    break;
            }

            previousLightSetting = TrackMaster.lightSetting;
            previousEnvironment = TrackMaster.environment;
        }
    }

    private ColorsPerEnvironment GetColorForEnvironment(TrackInfo.EEnvironmentType env)
    {
        // If the list repeats an environment, the first matching entry wins.
        var index = colorsPerEnvironment.FindIndex(o => o.environment == env);
        if (index >= 0)
        {
            return colorsPerEnvironment[index];
        }
        else
        {
            return defaultColors;
        }
    }

    public static float GetHeadlightsIntensity()
    {
        // Unity's bool conversion is false when there is no instance or it was destroyed; the
        // method then returns 1.
        if (i)
        {
            switch (TrackMaster.lightSetting)
            {
                case TrackInfo.ELightSettingType.DAY:
                    return i.colors.headlightsDayIntensity;
                case TrackInfo.ELightSettingType.NOON:
                    return i.colors.headlightsNoonIntensity;
                case TrackInfo.ELightSettingType.NIGHT:
                // Any setting other than DAY or NOON uses the night intensity.
                default:
                    return i.colors.headlightsNightIntensity;
            }
        }

        return 1;
    }

    public static bool GetHeadlightsStatus()
    {
        // Headlights are always on at NIGHT. At any other non-DAY setting, such as NOON, they are
        // on only if enableHeadlightsAtNoon is set. They are never on at DAY, and the result is
        // false when there is no instance.
        return i && (TrackMaster.lightSetting != TrackInfo.ELightSettingType.DAY && i.colors.enableHeadlightsAtNoon || TrackMaster.lightSetting == TrackInfo.ELightSettingType.NIGHT);
    }
}
