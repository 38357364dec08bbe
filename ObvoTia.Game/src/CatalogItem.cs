using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using ObvoTia.Shared;
using DG.Tweening;
/// <summary>
/// CatalogItem is is a custom button for each Editor items in the Editor
/// </summary>
public class CatalogItem : MonoBehaviour
{
    /// <summary>
    /// The UI button
    /// </summary>
    [SerializeField] private Button button;
    /// <summary>
    /// The UI event trigger
    /// </summary>
    [SerializeField] private EventTrigger eventTrigger;
    /// <summary>
    /// The UI raw image
    /// </summary>
    [SerializeField] private RawImage image;
    /// <summary>
    /// The camera showing the specified item
    /// </summary>
    public Camera RawCamera { get; set; }
    /// <summary>
    /// The related track part
    /// </summary>
    public TrackPart SmallPart { get; set; }
    /// <summary>
    /// The editor holding this item
    /// </summary>
    public TrackEditor Editor { get; set; }
    /// <summary>
    /// The event handling the hover behavior
    /// </summary>
    public Action onHover;
    /// <summary>
    /// The event handling the click behavior
    /// </summary>
    public Action onClick;
    /// <summary>
    /// The event handling the exit from hover behavior
    /// </summary>
    public Action onExit;
    /// <summary>
    /// The event handling the rotation resetting behavior
    /// </summary>
    public Action resetRotation;
    /// <summary>
    /// The time of last hover input
    /// </summary>
    private float lastHover;
    /// <summary>
    /// The state of hovering 
    /// </summary>
    private bool isHovering;
    /// <summary>
    /// The track environment (only when in the editor)
    /// </summary>
    private TrackInfo.EEnvironmentType env;
    /// <summary>
    /// The track daytime (only when in the editor)
    /// </summary>
    private TrackInfo.ELightSettingType tod;
    /// <summary>
    /// The size of the item when hovered
    /// </summary>
    private float sizeWhenHovered = 1.6f;
    /// <summary>
    /// Hooks the click and the pointer enter and exit entries at runtime, so the event trigger
    /// needs no entries set in the inspector.
    /// </summary>
    private void Awake()
    {
        button.onClick.AddListener(Click);
        var entryEnter = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
        entryEnter.callback.AddListener((eventData) =>
        {
            SoundPlayer.Play("sfx_ui_light_hover", SoundPlayer.EChannelType.SFX);
            isHovering = true;
        });
        eventTrigger.triggers.Add(entryEnter);
        var entryExit = new EventTrigger.Entry { eventID = EventTriggerType.PointerExit };
        entryExit.callback.AddListener((eventData) =>
        {
            // onExit fires only on a real hover to exit change, never on an exit with no prior
            // enter.
            if (isHovering && onExit != null) onExit();
            isHovering = false;
        });
        eventTrigger.triggers.Add(entryExit);
        // Starting lastHover now keeps the preview camera on for 0.7 seconds after the item wakes
        // before Update may switch it off.
        lastHover = Time.time;
    }
    /// <summary>
    /// Call on target's click event
    /// </summary>
    private void Click()
    {
        if (onClick != null) onClick();
    }
    /// <summary>
    /// Renders the preview once whenever the environment or light setting changes, so a disabled
    /// preview camera still shows the current look.
    /// </summary>
    private void LateUpdate()
    {
        if (Game.i.isInEditor)
        {
            if (env != TrackMaster.environment || tod != TrackMaster.lightSetting)
            {
                env = TrackMaster.environment;
                tod = TrackMaster.lightSetting;
                if (RawCamera != null) RawCamera.Render();
                else Debug.LogWarning("???");
            }
        }
    }
    private void Update()
    {
        if (Game.i.isInEditor)
        {
            if (isHovering)
            {
                if (RawCamera != null) RawCamera.enabled = true;
                if (onHover != null) onHover();
                lastHover = Time.time;
            }
            else
            {
                if (resetRotation != null) resetRotation();
                // The camera stays on for 0.7 seconds after the last hover, so a quick pass
                // between items does not switch it off and on again.
                if (RawCamera != null && lastHover + .7f < Time.time) RawCamera.enabled = false;
            }
            // The scale eases toward 1.6 on hover and 1 otherwise; at 60 fps each frame closes
            // about 8% of the gap.
            image.rectTransform.localScale = Vector3.one * Mathf.Lerp(image.rectTransform.localScale.x, isHovering ? sizeWhenHovered : 1, 5 * Time.deltaTime);
            if (SmallPart != null)
            {
                // The part under the cursor is shown fully transparent in the catalog.
                if (SmallPart.sheet.id == Editor.GetCursorID())
                {
                    image.color = new Color(0, 0, 0, 0);
                }
                else
                {
                    image.color = Color.white;
                }
            }
            else image.color = Color.white;
        }
    }
    /// <summary>
    /// Hides the camera
    /// </summary>
    public void Hide()
    {
        RawCamera.enabled = false;
    }
    /// <summary>
    /// Shows the camera and sets its texture to be drawn
    /// </summary>
    public void Show()
    {
        RawCamera.enabled = true;
        image.texture = RawCamera.targetTexture;
        image.color = Color.white;
    }
}
