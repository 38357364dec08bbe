using System;
using UnityEngine;

/// <summary>
/// Passes the trigger entries of a child collider on to whoever listens.
/// </summary>
public class CollisionEventTransmitter : MonoBehaviour
{
	public event Action<Collider> onTriggerEnter;

	private void OnTriggerEnter(Collider other)
	{
		onTriggerEnter?.Invoke(other);
	}
}
