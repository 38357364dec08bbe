/*
 * Shows a debug overlay whose text is rebuilt every frame while Game.i.enableDebugWindow is set:
 * version, frame rate, loaded mods, network identity and login state, and party status. A button
 * toggles a sliding panel: Toggle starts a coroutine that moves DeployAmount between 0 and 1, and
 * Update turns that amount into the panel's horizontal position.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class DebugDisplay : MonoBehaviour
{
    public TextMeshProUGUI text;
    public Image parentImage;
    public Canvas debugCanvas;
    public Button debugButton;
    public RectTransform panelRect;
    public float DeployAmount { get; private set; }
    public bool DisplayDebugInfos { get; private set; }

    Coroutine deploymentCoroutine;
    List<string> lines = new List<string>();

    private void Start()
    {
        // The panel starts fully deployed or hidden to match the debug setting, with no animation.
        DeployAmount = Game.i.enableDebugWindow ? 1 : 0;
        DisplayDebugInfos = Game.i.enableDebugWindow;
        debugButton.onClick.AddListener(() => Toggle());
    }

    private void Update()
    {
        debugCanvas.enabled = Game.i.enableDebugWindow;
        if (debugCanvas.enabled)
        {
            // At DeployAmount 1 the panel is shifted right by its full width; at 0 it sits at its
            // anchor.
            panelRect.anchoredPosition = Vector2.right * panelRect.rect.width * DeployAmount;
            lines.Clear();
            lines.Add($"Example Studio's ObvoTia {Game.GetVersion()}");
            // Frame rate is the inverse of the last frame time, so a deltaTime of 0.02 shows 50
            // FPS.
            lines.Add($"{Mathf.RoundToInt(1f / Time.deltaTime)} FPS");
            string[] mods = Disk.GetLoadedMods().ToArray();
            if (mods.Length > 0)
            {
                for (int i = 0; i < mods.Length; i++)
                {
                    var mod = mods[i];
                    lines.Add($"PAK{i + 1}: {mod}");
                }
            }
            MonoNetwork.EIdentity identity = Game.network.GetIdentity();
            Color identityColor = Color.white;
            if (identity == MonoNetwork.EIdentity.MASTER) identityColor = Color.green;
            else if (identity == MonoNetwork.EIdentity.CLIENT) identityColor = Color.cyan;
            // Master is shown green, client cyan and any other identity white; the suffix reads
            // AUTH when logged in, otherwise FORCED OFF when offline is forced, otherwise ROGUE.
            lines.Add($"{ColorText(identityColor, $"{identity} {string.Join(".", Game.network.GetIP())} port {Game.network.port}")} - {(Game.network.isLoggedIn ? "AUTH" : Game.network.forceOffline ? "FORCED OFF" : "ROGUE")}");


            lines.Add(
                $"Party: {(Game.party.IsInGroup ? ColorText(Color.magenta, "IN GROUP") : ColorText(Color.grey, "NONE"))} {(Game.party.IsJoinable ? ColorText(Color.green, "OPEN") : (Game.party.IsInGroup ? ColorText(Color.red, "CLOSED") : ""))} {(Game.party.IsReadyToLaunch() ? ColorText(Color.green, "READY!") : ColorText(Color.yellow, "AWAITING"))}"
            );
            lines.Add($"{"Development version"} - {ColorText(Color.red, "DO NOT DISTRIBUTE!")}");
            text.text = string.Join("\n", lines); ;
            
        }
    }

    private void Toggle()
    {
        // Stopping the running slide first keeps two coroutines from pushing DeployAmount in
        // opposite directions; a reversal mid-way starts from the current amount.
        if (deploymentCoroutine != null) StopCoroutine(deploymentCoroutine);
        if(DisplayDebugInfos)
        {
            deploymentCoroutine = StartCoroutine(HidePanelCoroutine());
            
            DisplayDebugInfos = false;
        }
        else
        {
            deploymentCoroutine = StartCoroutine(ShowPanelCoroutine());
            DisplayDebugInfos = true;
        }
    }

    IEnumerator ShowPanelCoroutine()
    {
        // Adds the frame time each frame, so a full slide takes about one second, then snaps to
        // exactly 1 because the last step can overshoot.
        while (DeployAmount < 1)
        {
            DeployAmount += Time.deltaTime;
            yield return new WaitForEndOfFrame();
        }

        DeployAmount = 1f;
    }

    IEnumerator HidePanelCoroutine()
    {
        while (DeployAmount > 0)
        {
            DeployAmount -= Time.deltaTime;
            yield return new WaitForEndOfFrame();
        }

        DeployAmount = 0f;
    }

    private string ColorText(Color color, string text)
    {
        // Wraps text in a TextMeshPro rich-text color tag; Color.green gives
        // <color=#00FF00>text</color>.
        return $"<color=#{ColorUtility.ToHtmlStringRGB(color)}>{text}</color>";
    }
}
