/*
 * Tuning values for catching up to network state, kept in a ScriptableObject asset created from
 * the Network settings menu.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Network settings", fileName = "NETSETUP")]
public class NetworkSettings : ScriptableObject
{
	public float netStateCatchUpSpeed = 40;
	public float additionalRemoteNetCatchUpSpeed = 40;
	public float netStateCatchUpDistanceLimit = 0.4f;
	public float netStateCatchUpRotationThreshold = 10;
	public int catchUpLimit = 20;
}
