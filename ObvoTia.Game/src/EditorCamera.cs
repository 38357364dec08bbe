using UnityEngine;
using DG.Tweening;
using ObvoTia.Shared;
public class EditorCamera : MonoBehaviour
{
    /// <summary>
    /// The holder of the rotation
    /// </summary>
    public Transform holder;
    /// <summary>
    /// The size of the scrolling over the edge of a screen
    /// </summary>
    public float edgeSize = 20;
    /// <summary>
    /// The sensitivity
    /// </summary>
    public float sensitivity = 1;
    /// <summary>
    /// The scroll when holding the middle bouton
    /// </summary>
    public float wheelScrollSensivity = 30;
    /// <summary>
    /// The scroll when over the edge of a screen
    /// </summary>
    public float edgeScrollSensivity = 4000;
    /// <summary>
    /// THe scroll when holding a pad
    /// </summary>
    public float padScrollSensivity = 3000;
    /// <summary>
    /// The editor attached
    /// </summary>
    private TrackEditor editor;
    /// <summary>
    /// The rigidbody effectively moving the camera
    /// </summary>
    private Rigidbody body;
    /// <summary>
    /// The last mouse position
    /// </summary>
    private Vector3 lastMousePosition;
    /// <summary>
    /// The movement direction
    /// </summary>
    private Vector2 direction;
    /// <summary>
    /// Rotates the track and the camera 90 degress left or right
    /// </summary>
    /// <param name="sign"></param>
    public void Rotate(int sign)
    {
        // Only one quarter turn at a time; the editor stays paralyzed until the tween ends.
        if(TrackEditor.IsParalyzed) return;
        // Any value becomes -1 or 1, and 0 becomes 1, so each call turns exactly 90 degrees.
        sign = Mathf.RoundToInt(Mathf.Sign(sign));
        TrackEditor.Paralyze();
        // The stored rotation stays in 0 to 3; a left turn adds 3, so from 0 it gives 3, not -1.
        TrackMaster.trackInfo.rotation = (byte)((TrackMaster.trackInfo.rotation + (sign < 0 ? 4 + sign : sign)) % 4);
        holder.DOLocalRotate(Vector3.up * holder.eulerAngles.y + (Vector3.up * 90 * Mathf.Sign(sign)), 1).OnComplete(()=>
        {
            TrackEditor.DeParalyze();
        });
    }
    private void Start()
    {
        body = holder.GetComponent<Rigidbody>();
        editor = Game.i.GetComponent<TrackEditor>();
        // Turns the holder to the saved quarter rotation, 90 degrees per step.
        holder.transform.localEulerAngles = holder.transform.localEulerAngles.VoidY() + Vector3.up * TrackMaster.rotation * 90;
    }
    private void Update()
    {
        // The distance into the edge band is signed and clamped below, so the cursor anywhere in
        // the band pans at full edge speed.
        float edgeX = (Input.mousePosition.x > Screen.width - edgeSize ? Input.mousePosition.x - Screen.width + edgeSize : Input.mousePosition.x < edgeSize ? Input.mousePosition.x - edgeSize : 0);
        float edgeY = (Input.mousePosition.y > Screen.height - edgeSize ? Input.mousePosition.y - Screen.height + edgeSize : Input.mousePosition.y < edgeSize ? Input.mousePosition.y - edgeSize : 0);
        direction = new Vector2(Mathf.Clamp(edgeX, -1, 1), Mathf.Clamp(edgeY, -1, 1)) * edgeScrollSensivity;
        //Wheel scrolling
        if (Input.GetMouseButtonDown(2))
        {
            lastMousePosition = Input.mousePosition;
        }
        else if (Input.GetMouseButton(2))
        {
            // A middle button drag overrides edge scrolling, moving against the mouse motion
            // scaled by wheelScrollSensivity.
            direction = (Vector2)(lastMousePosition - Input.mousePosition);
            direction *= wheelScrollSensivity;
            lastMousePosition = Input.mousePosition;
        }
        else if (direction.magnitude <= 0)
            //Pad use
            direction = new Vector2(Input.GetAxis("Horizontal"), Mathf.Clamp(Input.GetAxis("Vertical") + Input.GetAxis("MenuVertical"), -1, 1)) * padScrollSensivity;
        
        //Compensating rotation
        direction = direction.Rotate(Mathf.Deg2Rad * holder.eulerAngles.y);
        // Flips both axes at 90 and 270 degrees after rotating by the holder yaw, to match the
        // forces applied in FixedUpdate.
        direction.y *= Mathf.Round(holder.eulerAngles.y) % 180 == 0 ? 1 : -1;
        direction.x *= Mathf.Round(holder.eulerAngles.y) % 180 == 0 ? 1 : -1;
    }
    private void FixedUpdate()
    {
        if(Game.i.cheats.freezeEditorCam) return;
        if (editor != null)
        {
            if (editor.isPauseMenuOpen || editor.isFileBrowserOpen || TrackEditor.IsParalyzed)
                return;
        }
        // The forward and right mix turns screen axes into a diagonal world direction. Forces are
        // skipped while the camera is frozen, a menu or the file browser is open, or the editor is
        // paralyzed.
        if (direction.magnitude > 0) body.AddForce((Vector3.forward * (direction.y - direction.x) * Time.deltaTime) + (Vector3.right * (direction.x + direction.y) * Time.deltaTime));
    }
}
