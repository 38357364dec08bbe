/*
 * Turns this object each physics step to face lookAt.
 */
using UnityEngine;

public class PermamentLookAt : MonoBehaviour
{
    public Transform lookAt;

    private void FixedUpdate()
    {
        transform.LookAt(lookAt);
    }
}
