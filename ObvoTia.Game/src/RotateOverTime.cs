using UnityEngine;

/// <summary>
/// Spins the object by speed degrees per second on each local axis, driven by the physics step.
/// </summary>
public class RotateOverTime : MonoBehaviour
{
    public Vector3 speed;
    // Start is called before the first frame update
    void Start()
    {
        
    }

    void FixedUpdate()
    {
        transform.Rotate(speed * Time.fixedDeltaTime, Space.Self);
    }
}
