/*
 * Shows or hides groups of props to match TrackMaster's current light setting and environment and
 * two seasonal windows read from the local clock. Start parses each inspector entry into a
 * Situation, then flattens the situations into one SituationalProp per prop, each carrying its
 * situation's filters. UpdateForCurrentSituation applies those filters to every prop. Update calls
 * it again only when the light setting or environment differs from the values stored on the
 * previous frame. A prop listed under several situations stays visible if any one of them matches.
 */
using System;
using System.Collections.Generic;
using ObvoTia.Shared;
using UnityEngine;

public class AdaptableProp : MonoBehaviour
{
    /// <summary>
    /// Per-event rule: INDIFFERENT ignores the event window, HIDDEN shows the prop only outside the
    /// window, and EXCLUSIVE shows it only inside it.
    /// </summary>
    public enum EEventStatus
    {
        INDIFFERENT,
        HIDDEN,
        EXCLUSIVE
    }

    [Serializable]
    public class SerializableSituation
    {
        public EEventStatus halloweenPresence;
        public EEventStatus christmasPresence;
        /// <summary>
        /// Comma-separated ELightSettingType names. Tokens that fail to parse are dropped, and an
        /// empty parsed list later matches every light setting.
        /// </summary>
        public string lightSetting;
        public string environment;
        public List<GameObject> props = new List<GameObject>();
    }

    public class Situation
    {
        public EEventStatus halloweenPresence;
        public EEventStatus christmasPresence;
        public List<TrackInfo.ELightSettingType> lightSettings;
        public List<TrackInfo.EEnvironmentType> environments;
        public List<GameObject> props = new List<GameObject>();

        public Situation(SerializableSituation from)
        {
            // parse "light1,light2,light3"
            lightSettings = new List<TrackInfo.ELightSettingType>();
            // Each token is parsed on its own and unknown names are skipped silently, so "DAY,FOO"
            // yields just DAY.
            foreach (var l in from.lightSetting.Split(','))
            {
                if (Enum.TryParse<TrackInfo.ELightSettingType>(l, out var lightSetting))
                {
                    lightSettings.Add(lightSetting);
                }
            }

            // parse "env1,env2,env3"
            environments = new List<TrackInfo.EEnvironmentType>();
            foreach (var e in from.environment.Split(','))
            {
                if (Enum.TryParse<TrackInfo.EEnvironmentType>(e, out var environment))
                {
                    environments.Add(environment);
                }
            }

            halloweenPresence = from.halloweenPresence;
            christmasPresence = from.christmasPresence;
            // The prop list is taken by reference from the serialized entry, so both objects point
            // at the same list.
            props = from.props;
        }
    }

    /// <summary>
    /// One prop paired with its situation's filters; tod and env point at that Situation's lists.
    /// </summary>
    public struct SituationalProp
    {
        public EEventStatus halloweenPresence;
        public EEventStatus christmasPresence;
        public List<TrackInfo.ELightSettingType> tod;
        public List<TrackInfo.EEnvironmentType> env;
        public GameObject prop;
    }

    public List<SerializableSituation> openSituations = new List<SerializableSituation>();

    private List<Situation> situations = new List<Situation>();
    private List<SituationalProp> adaptableObjects = new List<SituationalProp>();
    /// <summary>
    /// Values seen on the last frame, which Update compares against to detect a change.
    /// </summary>
    private TrackInfo.ELightSettingType previousLightSetting;
    private TrackInfo.EEnvironmentType previousEnvironment;

    void Start()
    {
        // Seeded here so the first Update doesn't repeat the refresh that Start performs at its
        // end.
        previousLightSetting = TrackMaster.lightSetting;
        previousEnvironment = TrackMaster.environment;
        foreach (var os in openSituations)
        {
            situations.Add(new Situation(os));
        }

        foreach (var s in situations)
        {
            foreach (var p in s.props)
            {
                adaptableObjects.Add(new SituationalProp() { prop = p, tod = s.lightSettings, env = s.environments, halloweenPresence = s.halloweenPresence, christmasPresence = s.christmasPresence });
            }
        }

        UpdateForCurrentSituation();
    }

    void Update()
    {
        // Only a light or environment change triggers a refresh, so the seasonal date checks are
        // evaluated only at those moments.
        if (previousLightSetting != TrackMaster.lightSetting || previousEnvironment != TrackMaster.environment)
        {
            UpdateForCurrentSituation();
        }

        previousLightSetting = TrackMaster.lightSetting;
        previousEnvironment = TrackMaster.environment;
    }

    private void UpdateForCurrentSituation()
    {
        // Visibility decided so far in this pass, per prop.
        Dictionary<GameObject, bool> statuses = new Dictionary<GameObject, bool>();
        // we go through all objects, and if at least one match
        // the current environment situation, then the prop will stay visible
        foreach (var obj in adaptableObjects)
        {
            // Once an entry has made a prop visible, later entries skip it. A false result can
            // still be overwritten by a later matching entry, which then calls SetActive(true).
            if (statuses.TryGetValue(obj.prop, out var currentStatus))
            {
                if (currentStatus)
                {
                    // once an object has been validated, we can skip the rest of the loop
                    continue;
                }
            }

            // An empty filter list acts as a wildcard.
            var envMatch = obj.env.Count == 0 || obj.env.Contains(TrackMaster.environment);
            var todMatch = obj.tod.Count == 0 || obj.tod.Contains(TrackMaster.lightSetting);

            // For example, EXCLUSIVE outside the window gives false, which hides the prop whatever
            // the other filters say.
            var christmasStatus = obj.christmasPresence == EEventStatus.EXCLUSIVE && IsInChristmasTimeRange()
                || obj.christmasPresence == EEventStatus.HIDDEN && !IsInChristmasTimeRange()
                || obj.christmasPresence == EEventStatus.INDIFFERENT;
            var halloweenStatus = obj.halloweenPresence == EEventStatus.EXCLUSIVE && IsInHalloweenTimeRange()
                || obj.halloweenPresence == EEventStatus.HIDDEN && !IsInHalloweenTimeRange()
                || obj.halloweenPresence == EEventStatus.INDIFFERENT;

            var objectIsVisible = envMatch && todMatch && christmasStatus && halloweenStatus;

            obj.prop.SetActive(objectIsVisible);

            statuses[obj.prop] = objectIsVisible;
        }
    }

    /// <summary>
    /// Day-of-year window that wraps across the year end: true for day 352 and later, or day 2 and
    /// earlier.
    /// </summary>
    private bool IsInChristmasTimeRange()
    {
        var day = DateTime.Now.DayOfYear;
        return day >= 352 || day <= 2;
    }

    /// <summary>
    /// Inclusive window from day 298 to day 306 in local time. DayOfYear moves by one in leap years
    /// for the same calendar date.
    /// </summary>
    private bool IsInHalloweenTimeRange()
    {
        var day = DateTime.Now.DayOfYear;
        return day >= 298 && day <= 306;
    }
}
