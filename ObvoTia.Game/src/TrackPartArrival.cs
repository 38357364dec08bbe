/*
 * Subclasses TrackPart without adding members, so all behavior is inherited unchanged.
 */
using UnityEngine;

public class TrackPartArrival : TrackPart
{
    
}
