/*
 * Lets the player dial a four-letter map code with paired up/down buttons and submit it to the
 * content server. While the lookup runs, submit is disabled and a spinning planet shows. A found
 * track is saved to disk and selected in the file browser, and the code panel closes; a miss shows
 * a question mark.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class FileBrowserCodeTyper : MonoBehaviour {
    public FileBrowserWindow fileBrowser;
    public Button[] upDownControls;
    public Button onSubmitButton;
    public TextMeshProUGUI codeDisplay;
    public RawImage planet;
    public MaskableGraphic questionMark;
    public Transform planetToRotate;
    public Canvas canvas;

    private string currentCode;

    /// <summary>
    /// Hides both lookup indicators each time the panel is enabled.
    /// </summary>
    private void OnEnable() {
        questionMark.enabled = false;
        planet.enabled = false;
    }

    private void Start() {
        currentCode = String.Join("", Enumerable.Range(0, 4).Select(o => "A"));

        // Controls come in pairs: the even index raises and the odd index lowers the letter at i /
        // 2, so controls 6 and 7 drive the fourth letter.
        for (var i = 0; i < 8; i += 2) {
            var index = i;
            upDownControls[i].onClick.AddListener(() => {
                SwitchLetter(Mathf.FloorToInt((float) index / 2), 1);
                SoundPlayer.Play("sfx_ui_navigate");
            });
            upDownControls[i + 1].onClick.AddListener(() => {
                SwitchLetter(Mathf.FloorToInt((float) index / 2), -1);
                SoundPlayer.Play("sfx_ui_navigate");
            });
        }
        
        onSubmitButton.onClick.AddListener(() => {
            SoundPlayer.Play("sfx_ui_heavy_confirm");
            FetchPreciseMap();
        });
        
        UpdateDisplay();
    }

    private void FetchPreciseMap() {
        onSubmitButton.interactable = false;
        planet.enabled = true;

        Game.network.contentServerClient
            ?.GetMapByID(currentCode, trackItem => { 
                onSubmitButton.interactable = true;
                planet.enabled = false;

                if (trackItem != null) {
                    fileBrowser.SelectTrackFile(Disk.SaveTrackFromOnline(trackItem));
                    fileBrowser.CloseCodePanel();
                    SoundPlayer.Play("sfx_ui_next");
                } else {
                    questionMark.enabled = true;
                    SoundPlayer.Play("sfx_connecting");
                }
            });
    }

    private void SwitchLetter(int index, int direction) {
        int a = (int) 'A';
        var selection = currentCode.ToCharArray();
        selection[index] = Convert.ToChar(((selection[index] - a + direction) % 9) + a);
        if (selection[index] < a) selection[index] = Convert.ToChar(a + 9 - 1);
        currentCode = selection.ArrayToString();
        UpdateDisplay();
    }

    private void UpdateDisplay() {
        codeDisplay.text = ContentServerHTTPClient.AlphaCodeToDocomoRichText(currentCode);
    }

    private void Update() {
        planetToRotate.Rotate(Vector3.up * 60 * Time.deltaTime);
    }
}
