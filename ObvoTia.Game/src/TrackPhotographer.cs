/*
 * Renders still images of the track through a temporary camera set up by one of three shot
 * presets, chosen by enum through a table filled in the static constructor. TakePictureOfMap
 * spawns the library camera, positions it, renders once into a render texture and reads the pixels
 * back. PutCameraInSituation applies the same presets to an existing camera.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class TrackPhotographer
{
    public const int TRACK_PREVIEW_SIZE = 256;
    public const int TRACK_THUMBNAIL_SIZE = 256;

    /// <summary>
    /// Maps each shot type to the method that sets up a camera for it; all three enum values are
    /// registered.
    /// </summary>
    private static Dictionary<EShotType, Action<Camera>> putCameraInPositionForShot;

    public enum EShotType
    {
        Topdown,
        Modern,
        Startline
    }

    static TrackPhotographer()
    {
        putCameraInPositionForShot = new Dictionary<EShotType, Action<Camera>>();
        putCameraInPositionForShot.Add(EShotType.Modern, PutCameraInPrettyShot);
        putCameraInPositionForShot.Add(EShotType.Topdown, PutCameraInClassicShot);
        putCameraInPositionForShot.Add(EShotType.Startline, PutCameraInStartlineShot);
    }

    public static void PutCameraInSituation(Camera camera, EShotType shotType)
    {
        putCameraInPositionForShot[shotType].Invoke(camera);
    }

    /// <summary>
    /// Draws one frame through a temporary camera into a render texture and returns it as PNG.
    /// Compressing and then decompressing puts the picture through lossy compression. The spawned
    /// camera object, the render texture and both textures are destroyed once the PNG is encoded.
    /// </summary>
    public static byte[] TakePictureOfMap(int width = TRACK_PREVIEW_SIZE, int height = TRACK_THUMBNAIL_SIZE, EShotType shotType = EShotType.Modern)
    {
        Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
        RenderTexture renderTexture = new RenderTexture(width, height, 8);

        var go = GameObject.Instantiate(Game.i.library.screenshotPaparazzi);
        
        var cam = go.GetComponent<Camera>();
        cam.targetTexture = renderTexture;


        putCameraInPositionForShot[shotType].Invoke(cam);

        cam.Render();


        // ReadPixels reads from the active render texture, so it is set just before the read and
        // cleared right after.
        RenderTexture.active = renderTexture;
        texture.ReadPixels(new Rect(0, 0, width, height), 0, 0);
        texture.Apply();
        texture.Compress(false);
        RenderTexture.active = null;

        Texture2D decompressed = texture.DeCompress();
        byte[] png = decompressed.EncodeToPNG();

        GameObject.Destroy(go);
        UnityEngine.Object.Destroy(renderTexture);
        UnityEngine.Object.Destroy(texture);
        UnityEngine.Object.Destroy(decompressed);

        return png;
    }

    /// <summary>
    /// Top-down orthographic view 10 units up, looking straight down and yawed a quarter turn per
    /// TrackMaster.rotation step; size 80 shows 160 units vertically.
    /// </summary>
    private static void PutCameraInClassicShot(Camera cam)
    {
        cam.orthographic = true;
        cam.orthographicSize = 80;
        cam.cullingMask = LayerMask.GetMask("ObstructingLevelElement", "TrackPart", "BaseLevel");

        cam.transform.position = Vector3.up * 10;
        cam.transform.eulerAngles = Vector3.right * 90 + Vector3.up * 90 * TrackMaster.rotation;
    }

    private static void PutCameraInPrettyShot(Camera cam)
    {
        cam.orthographic = false;
        cam.fieldOfView = 060;
        cam.cullingMask = LayerMask.GetMask("ObstructingLevelElement", "TrackPart", "BaseLevel");


        // Perspective view from a raised corner, pitched 25 degrees. The offset is turned through
        // the Rotate extension by quarter turns matching the 90-degree yaw steps.
        cam.transform.position = new Vector3(-50, 50, -50).Rotate(-Mathf.PI * 0.5f * TrackMaster.rotation);
        cam.transform.eulerAngles = new Vector3(25, 45 + 90 * TrackMaster.rotation);
    }

    private static void PutCameraInStartlineShot(Camera cam)
    {

    }
}
