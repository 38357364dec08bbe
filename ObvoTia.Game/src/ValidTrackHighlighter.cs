/*
 * While the editor shows a valid track, starts a pulse every pulseEvery seconds that hints each
 * layout element in order, one per 0.1 seconds. A pulse stops when the editor closes or the track
 * becomes invalid.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ValidTrackHighlighter : MonoBehaviour
{
    [SerializeField] float pulseEvery;

    float lastPulseTime;
    bool isPulsing;



    /// <summary>
    /// One instance is shared by every wait in every pulse.
    /// </summary>
    WaitForSeconds wait = new WaitForSeconds(0.1f);


    private void Update()
    {
        if (Game.i.isInEditor && TrackMaster.isValid && TrackMaster.trackLayout != null)
        {
            if (lastPulseTime + pulseEvery < Time.time && !isPulsing )
            {
                StartCoroutine(Pulse());
            }
        }
    }

    IEnumerator Pulse()
    {
        if (!TrackMaster.isValid) yield break;

        isPulsing = true;

        var layout = TrackMaster.trackLayout;
        for (int i = 0; i < layout.Length ; i++)
        {
            if (!Game.i.isInEditor || !TrackMaster.isValid)
            {
                isPulsing = false;
                yield break;
            }
            // If the layout is replaced mid-pulse, a fresh pulse starts on the new one; isPulsing
            // stays true across the handover.
            if (TrackMaster.trackLayout != layout)
            {
                StartCoroutine(Pulse());
                yield break;
            }
            layout[i].HintForThisFrame();

            yield return wait;
        }

        lastPulseTime = Time.time;
        isPulsing = false;
    }
}
