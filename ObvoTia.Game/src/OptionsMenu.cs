/*
 * Drives the options screen: a language dropdown, a hinting toggle and two bar-style volume
 * controls for music and sound effects, all writing straight into Game.options. Start wires every
 * listener once. Open and Close only flip the shared static IsOpened and the canvas, and Close
 * also saves the options to disk. A volume changes when its bar is clicked, snapping to a step, or
 * in a managing mode toggled by the bar's button, where horizontal input nudges it by tenths.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using UnityEngine.EventSystems;
using TMPro;

public class OptionsMenu : MonoBehaviour
{
    public float volumeAmplitude = 240f;
    /// <summary>
    /// A snap size in the same local units as volumeAmplitude, not a count of steps. With 240 and
    /// 10, a clicked volume moves in 1/24 increments.
    /// </summary>
    public int volumeSteps = 10;
    public float animSpeed = 5f;

    public TMP_Dropdown languagesDropdown;
    public RectTransform volumeSlider;
    public RectTransform sfxSlider;
    public RectTransform volumeBGRect;
    public RectTransform sfxBGRect;
    public Canvas canvas;
    public Button volumeSelectableControl;
    public Button sfxSelectableControl;
    public Toggle hintingToggle;

    /// <summary>
    /// While a managing flag is set, that button's navigation is off and horizontal input changes
    /// its volume instead of moving the selection. The button's click toggles the flag.
    /// </summary>
    private bool isManagingSFXVolume;
    private bool isManagingMusicVolume;
    public GameObject selectableBackButton;
    public GameObject customizeGameObject;

    private EventTrigger volumeSliderTrigger;
    private EventTrigger sfxSliderTrigger;
    private RectTransform rect;
    private float lastVolumeChange;
    public float timeBetweenVolumeChanges = 0.333f;

    /// <summary>
    /// Static, so PauseMenu reads the same open state.
    /// </summary>
    public static bool IsOpened { get; set; }

    void Start()
    {
        #region Languages
        languagesDropdown.ClearOptions();
        IReadOnlyList<Language> languages = Localization.GetLanguages();
        foreach (Language lang in languages)
        {
            languagesDropdown.AddOptions(new List<TMP_Dropdown.OptionData> { new TMP_Dropdown.OptionData() {
                        text = lang.name,
                        image = lang.logo
                    }
            });
        }
        // Options are added in the same order as languages, so a dropdown index is also an index
        // into languages, which the listener relies on.
        languagesDropdown.value = Localization.currentLangIndex;
        languagesDropdown.onValueChanged.AddListener((index) =>
        {
            Localization.SetLanguage(languages[index].name);
            Game.options.languageName = languages[index].name;
        });
        #endregion

        #region Music Volume
        // Pointer-down and click both call the handler, so the volume is set on press and set
        // again from the pointer position at release.
        volumeSliderTrigger = volumeBGRect.gameObject.AddComponent<EventTrigger>();
        EventTrigger.Entry pointerDownEntry = new EventTrigger.Entry() { eventID = EventTriggerType.PointerDown };
        EventTrigger.Entry pointerClickEntry = new EventTrigger.Entry() { eventID = EventTriggerType.PointerClick };
        pointerDownEntry.callback.AddListener(OnVolumeMouseDown);
        pointerClickEntry.callback.AddListener(OnVolumeMouseDown);
        volumeSliderTrigger.triggers.Add(pointerDownEntry);
        volumeSliderTrigger.triggers.Add(pointerClickEntry);
        volumeSelectableControl.onClick.AddListener(() => isManagingMusicVolume = !isManagingMusicVolume);
        #endregion

        #region SFX Volume
        sfxSliderTrigger = sfxBGRect.gameObject.AddComponent<EventTrigger>();
        pointerDownEntry = new EventTrigger.Entry() { eventID = EventTriggerType.PointerDown };
        pointerClickEntry = new EventTrigger.Entry() { eventID = EventTriggerType.PointerClick };
        pointerDownEntry.callback.AddListener(OnSFXVolumeMouseDown);
        pointerClickEntry.callback.AddListener(OnSFXVolumeMouseDown);
        sfxSliderTrigger.triggers.Add(pointerDownEntry);
        sfxSliderTrigger.triggers.Add(pointerClickEntry);
        sfxSelectableControl.onClick.AddListener(() => isManagingSFXVolume = !isManagingSFXVolume);
        #endregion

        hintingToggle.onValueChanged.AddListener((bool x) => Game.options.useHinting = x);

        rect = GetComponent<RectTransform>();
    }

    public void Open()
    {
        if (IsOpened) return;

        IsOpened = true;
        canvas.enabled = true;
    }

    public void Close()
    {
        if (!IsOpened) return;

        IsOpened = false;
        canvas.enabled = false;
        Disk.WriteOptions();
    }

    private void OnVolumeMouseDown(BaseEventData data)
    {
        // InverseTransformPoint puts the mouse into the bar background's local space, and
        // subtracting rect.x, its left edge, makes 0 the bar's left end. With the defaults, a
        // local x of 123 becomes 12.3, rounds to 12, gives 120 and a volume of 0.5. Anything past
        // 240 clamps to 1, and anything left of the bar clamps to 0.
        float mousePositionX = volumeBGRect.InverseTransformPoint(Input.mousePosition).x - volumeBGRect.rect.x;
        mousePositionX = Mathf.Clamp((Mathf.Round(mousePositionX / volumeSteps)) * volumeSteps, 0, volumeAmplitude);
        Game.options.musicVolume = mousePositionX / volumeAmplitude;
    }

    private void OnSFXVolumeMouseDown(BaseEventData data)
    {
        float mousePositionX = sfxBGRect.InverseTransformPoint(Input.mousePosition).x - sfxBGRect.rect.x;
        mousePositionX = Mathf.Clamp((Mathf.Round(mousePositionX / volumeSteps)) * volumeSteps, 0, volumeAmplitude);
        // The horn plays only when the snapped value differs from the current one, so the second
        // call of a click adds no sound.
        if (!Mathf.Approximately(mousePositionX / volumeAmplitude, Game.options.sfxVolume))
        {
            SoundPlayer.Play("sfx_horn_1", SoundPlayer.EChannelType.SFX);
        }
        Game.options.sfxVolume = mousePositionX / volumeAmplitude;
    }

    private void Update()
    {
        if (!IsOpened) return;
        if (customizeGameObject != null) customizeGameObject.SetActive(!Game.i.isInGame);

        // SmoothStep clamps its third argument to 0..1, so each frame the width covers a small
        // eased share of the remaining gap. At 60 fps with animSpeed 5, t is about 0.083 and the
        // width moves about 2% of the way.
        volumeSlider.sizeDelta = new Vector2(
            Mathf.SmoothStep(volumeSlider.sizeDelta.x, Game.options.musicVolume * 240f, animSpeed * Time.deltaTime),
            volumeSlider.sizeDelta.y);
        sfxSlider.sizeDelta = new Vector2(Mathf.SmoothStep(sfxSlider.sizeDelta.x, Game.options.sfxVolume * 240f, animSpeed * Time.deltaTime),
            sfxSlider.sizeDelta.y);

        EnsureSelection();

        volumeSelectableControl.navigation = new Navigation()
        {
            mode = isManagingMusicVolume ? Navigation.Mode.None : Navigation.Mode.Automatic
        };
        sfxSelectableControl.navigation = new Navigation()
        {
            mode = isManagingSFXVolume ? Navigation.Mode.None : Navigation.Mode.Automatic
        };

        // Rounding turns the axis into -1, 0 or 1, so more than half a deflection is needed to
        // count.
        float dpad = Mathf.Round(Input.GetAxis("Horizontal"));
        // SFX is checked first, so if both flags are set, only the sound-effect volume moves.
        if (isManagingSFXVolume)
        {
            if (timeBetweenVolumeChanges + lastVolumeChange < Time.time)
            {
                float sfxWas = Game.options.sfxVolume;
                // Each step is a tenth, clamped to 0..1. lastVolumeChange advances only when the
                // value really changes, so no input, or pushing past an end already reached,
                // starts no delay and the next real step applies at once.
                Game.options.sfxVolume = Mathf.Clamp(Game.options.sfxVolume + dpad * 0.1f, 0f, 1f);
                if (!Mathf.Approximately(sfxWas, Game.options.sfxVolume))
                {
                    SoundPlayer.Play("sfx_horn_1", SoundPlayer.EChannelType.SFX);
                    lastVolumeChange = Time.time;
                }
            }
        }
        else if (isManagingMusicVolume)
        {
            if (timeBetweenVolumeChanges + lastVolumeChange < Time.time)
            {
                float musicWas = Game.options.musicVolume;
                Game.options.musicVolume = Mathf.Clamp(Game.options.musicVolume + dpad * 0.1f, 0f, 1f);
                if (!Mathf.Approximately(musicWas, Game.options.musicVolume))
                {
                    SoundPlayer.Play("sfx_ui_light_confirm", SoundPlayer.EChannelType.SFX);
                    lastVolumeChange = Time.time;
                }
            }
        }
        else
        {
            if (Input.GetButtonDown("StartGame") || Input.GetButtonDown("Cancel"))
                Close();
        }

        void EnsureSelection()
        {
            // Only with a gamepad: when nothing is selected, the back button gets focus so the
            // menu stays navigable.
            if (!Game.i.hasAtLeastOneGamepad) return;

            if (EventSystem.current.currentSelectedGameObject == null)
                EventSystem.current.SetSelectedGameObject(selectableBackButton);
        }
    }
}
