using UnityEngine;

/// <summary>
/// Pulls the body down each physics step, so it can be switched off on its own (wind volumes,
/// returns to the track, fake cars).
/// </summary>
[RequireComponent(typeof(Rigidbody))]
public class Gravity : MonoBehaviour
{
	public bool useGravity = true;

	private Rigidbody body;

	private void Awake()
	{
		body = GetComponent<Rigidbody>();
	}

	private void FixedUpdate()
	{
		if (useGravity)
		{
			body.AddForce(Physics.gravity, ForceMode.Acceleration);
		}
	}
}
