/*
 * Spins this object's RectTransform about its Z axis at turnSpeed degrees per second.
 */
using UnityEngine;

public class SelfRectRotateZ : MonoBehaviour
{
    public float turnSpeed = 10f;

    private RectTransform rt;

    private void Start()
    {
        rt = GetComponent<RectTransform>();
    }

    void Update()
    {
        rt.Rotate(Vector3.forward * turnSpeed * Time.deltaTime);
    }
}
