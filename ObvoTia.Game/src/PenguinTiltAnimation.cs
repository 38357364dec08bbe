/*
 * Rocks the object about its local x axis in a sine wave of ±tiltAmplitude degrees, with a random
 * phase per instance so neighbours don't move in step.
 */
using UnityEngine;

public class PenguinTiltAnimation : MonoBehaviour
{
    [SerializeField]
    private float tiltAmplitude = 10;

    private float seed;
    
    void Awake()
    {
        seed = Mathf.PI * Random.value;
    }

    void Update()
    {
        transform.localEulerAngles = new Vector3(Mathf.Sin(Time.time * 5 + seed) * tiltAmplitude, transform.localEulerAngles.y, transform.localEulerAngles.z);
    }
}
