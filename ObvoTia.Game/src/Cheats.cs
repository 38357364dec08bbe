/*
 * Maps upper-case command names to an action and a help text, so a caller can look up a typed name
 * and run the matching action. Most entries only flip a public flag here or a setting on Game.i or
 * Game.network, and other code reads those flags. Three entries run methods of this class instead:
 * hiding a canvas, finishing the current race, and saving a camera render as a PNG.
 */
using Broadcast.Shared;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

public class Cheats : Dictionary<string, (System.Action action, string description)>
{
	/// <summary>
	/// Toggled by the HIDEBOTS, ANIMTRK, FREEZECAM, NOSTABILIZE and LOCKSTEERING entries; all start
	/// false.
	/// </summary>
	public bool disableCPUPrefixes = false;
    public bool landTrackParts = false;
    public bool freezeEditorCam = false;
    public bool disableStabilization = false;
    public bool lockSteering = false;

    public Cheats()
    {
        // Dictionary.Add throws on a duplicate key, so each command name must be unique.
        Add("TOGGLEHUD", (ToggleHud, "Disables HUD"));
        Add(
            "DEBUG",
            (
                () => Game.i.enableDebugWindow = !Game.i.enableDebugWindow,
                "PERSISTENT: Toggles the debug overlay"
            )
        );
        Add(
            "HIDEBOTS",
            (() => disableCPUPrefixes = !disableCPUPrefixes, "Toggles CPU prefixes")
        );
        Add(
            "ANIMTRK",
            (() => landTrackParts= !landTrackParts, "Toggles the cinematic trackpart landing animation")
        );
        Add(
            "FREEZECAM",
            (() => freezeEditorCam = !freezeEditorCam, "Toggles the editor camera freeze")
        );
        Add(
            "NOSTABILIZE",
            (() => disableStabilization = !disableStabilization, "Toggles the car stabilizer")
        );
        Add(
            "LOCKSTEERING",
            (() => lockSteering = !lockSteering, "Locks steering to follow the navigation")
            );
        Add("SCR", (TakeScreenShot, "Takes screenshot of the current editor view"));
        Add("END", (EndCurrentRace, "Ends current race"));
        Add(
            "RELAY",
            (
                () => Game.network.forceUseRelay = !Game.network.forceUseRelay,
                "PERSISTENT: Forces the use of Relay Server for game connection"
            )
        );
    }

    public void ToggleHud()
    {
        List<Canvas> results = new List<Canvas>();
        // Collects the Canvas components under every root object of the active scene and flips the
        // active state of the first one's GameObject; with no canvas found it does nothing.
        SceneManager.GetActiveScene().GetRootGameObjects().ToList().ForEach(o=>results.AddRange(o.GetComponentsInChildren<Canvas>()));
        if (results.Count == 0) return;
        var go = results[0].gameObject;
        go?.SetActive(!go.activeSelf);
    }

    private void EndCurrentRace()
    {
        // Acts only while in game, with the race in its GO step and not yet finished for everyone.
        if (Game.i.isInGame && Game.race.raceStep == Race.ERaceStep.GO && !Game.race.isFinishedForEveryone)
        {
            foreach (var player in Game.i.Players.Where(o => !o.hasFinishedRace))
            {
                // Each player still racing finishes at the current elapsed time plus as many
                // seconds as their race position, so the player in position 3 gets elapsed + 3 s
                // and times rise with position.
                player.DeclareRaceFinished(Game.i.GetElapsedTime() + System.TimeSpan.FromSeconds(Game.race.GetPositionOf(player)));
            }
        }
    }

    private void TakeScreenShot()
    {
        var cam = Camera.main;
        if(cam)
        {
            //Resize the resolution and depth as expected
            int resWidth = 1920;
            // Width is fixed at 1920 and height scales 1080 by 1920 / 1536 = 1.25, giving 1350.
            int resHeight = Mathf.RoundToInt(1080 * (resWidth / 1536.0f));
            Texture2D image = new Texture2D(resWidth, resHeight, TextureFormat.ARGB32, false);
            Camera camera = cam;                  //Added camera where Render Textre should be rendered from
            RenderTexture rt = new RenderTexture(resWidth, resHeight, 8);

            //Hide cursors that are actuall sprites and not a UI mask
            TrackEditor editor = Object.FindObjectOfType<TrackEditor>();
            editor?.HideCursors();
            //Hide missing parts indicator
            MissingTrackPartIndicator missingIndicator = Object.FindObjectOfType<MissingTrackPartIndicator>();
            missingIndicator?.gameObject?.SetActive(false);

            // The camera draws into rt for this one Render call, while the missing-part indicator
            // is hidden; the indicator is reactivated right after.
            camera.targetTexture = rt;
            camera.Render();;

            if (missingIndicator)
            {
                missingIndicator?.gameObject?.SetActive(true);
            }


            // ReadPixels copies from the active RenderTexture, so rt must be made active first;
            // the active texture and the camera target are then reset so later frames draw to the
            // screen again.
            RenderTexture.active = rt;
            image.ReadPixels(new Rect(0.0f, 0.0f, resWidth, resHeight), 0, 0);
            image.Apply();

            RenderTexture.active = null;            //As before
            camera.targetTexture = null;

            string p = "SCR";
            if (!Directory.Exists(p))
            {
                Directory.CreateDirectory(p);
            }

            // Files go into an SCR folder relative to the working directory, named by the current
            // local time's DateTime.ToBinary value.
            File.WriteAllBytes(Path.Combine(p, System.DateTime.Now.ToBinary() + ".png"), image.EncodeToPNG());
            // Both were made for this capture only.
            Object.Destroy(image);
            Object.Destroy(rt);
        }
    }
}
