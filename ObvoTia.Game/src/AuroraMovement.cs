/*
 * Sways the object by turning it each frame about its up and right axes, at rates following the
 * sine and cosine of time.
 */
using UnityEngine;

public class AuroraMovement : MonoBehaviour
{
    [SerializeField]
    private float speed = 5;
    Vector3 originalPosition;
    Quaternion originalRotation;
    float offset;

    void Start()
    {
        originalPosition = transform.position;
        originalRotation = transform.rotation;
        // A random phase from π/2 to π keeps copies out of step.
        offset = Random.value * Mathf.PI / 2 + Mathf.PI / 2;
        // Cuts speed by up to a quarter, so 5 becomes 3.75 to 5.
        speed -= Random.value * (speed / 4);
    }

    void Update()
    {
        transform.Rotate(Vector3.up, Time.deltaTime * Mathf.Sin(Time.time + offset) * speed);
        transform.Rotate(Vector3.right, Time.deltaTime * Mathf.Cos(Time.time + offset) * speed);
    }
}
