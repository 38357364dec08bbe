using UnityEngine;

/// <summary>
/// Pour bouger de manière constante à la 3D.
/// </summary>
public class MoveOverTime : MonoBehaviour
{
    public Vector2 speed;

    private void Start()
    {

    }
    private void FixedUpdate()
    {
        // speed.x drives world X and speed.y drives world Z; the Y component is always zeroed, so
        // height never changes.
        transform.position += Vector3.Scale(Vector3.one - Vector3.up, new Vector3(speed.x, 0, speed.y)) * Time.fixedDeltaTime;
    }
}
