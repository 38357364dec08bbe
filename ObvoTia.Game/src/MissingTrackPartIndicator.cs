/*
 * While the game is in the editor and the track is invalid with a known next missing part
 * position, shows a marker over that grid cell. The marker has a spinning, bobbing question mark
 * and a cell marker that moves up and down. In every other case the visuals are hidden.
 */
using UnityEngine;

public class MissingTrackPartIndicator : MonoBehaviour
{
    public GameObject visuals;
    public Transform questionMark;
    public Transform cellMarker;
    public float rotationSpeed = 50;

    private float questionMarkOriginalY;

    private void Start() {
        questionMarkOriginalY = questionMark.localPosition.y;
    }

    void Update()
    {
        if (Game.i.isInEditor && !TrackMaster.isValid && TrackMaster.nextMissingTrackPartPosition != null)
        {
            visuals.SetActive(true);
            // (Vector3.one - Vector3.up) is (1, 0, 1), so the offset moves half a ground unit
            // along x and z and leaves y unchanged.
            visuals.transform.position = TrackMaster.GridToWorldPosition(
                TrackMaster.nextMissingTrackPartPosition.Value) + (Vector3.one - Vector3.up) * TrackMaster.GRID_GROUND_UNIT * 0.5f;
            questionMark.Rotate(Vector3.up * rotationSpeed * Time.deltaTime, Space.World);
            // The question mark bobs ±4 units around the height recorded in Start.
            questionMark.localPosition = new Vector3(questionMark.localPosition.x, Mathf.Sin(Time.time) * 4 + questionMarkOriginalY, questionMark.localPosition.z);
            cellMarker.localScale = Vector3.one * 10;
            // Sin × 1.99 + 2 keeps the cell marker's height between 0.01 and 3.99, so it never
            // drops to zero.
            cellMarker.localPosition = Vector3.up * (Mathf.Sin(Time.time) * 1.99f + 2);
        }
        else
        {
            visuals.SetActive(false);
        }
    }
}
