/*
 * Each frame, shows the editor camera controls, store and track name panel while the game is in
 * the editor, and hides all three otherwise.
 */
using UnityEngine;
public class EditorHUD : MonoBehaviour
{
    [SerializeField] private EditorCameraControls editorCameraControls;
    [SerializeField] private Store store;
    [SerializeField] private TrackNameDisplayer trackNameDisplayer;
    void Update()
    {
        // Rechecked every frame, so the panels follow the editor flag within one frame of it
        // changing.
        if (!Game.i.isInEditor)
        {
            editorCameraControls.gameObject.SetActive(false);
            store.gameObject.SetActive(false);
            trackNameDisplayer.gameObject.SetActive(false);
        }
        else
        {
            editorCameraControls.gameObject.SetActive(true);
            store.gameObject.SetActive(true);
            trackNameDisplayer.gameObject.SetActive(true);
        }
    }
}
