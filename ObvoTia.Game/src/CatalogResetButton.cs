using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
/// <summary>
/// The button allowing to reset things in the editor
/// </summary>
public class CatalogResetButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler,
                                            ISelectHandler, IDeselectHandler
{
    /// <summary>
    /// The time required to reset
    /// </summary>
    public float timeToCompletion = 1.5f;
    /// <summary>
    /// The progressbar of the timer
    /// </summary>
    public Slider progressBar;
    /// <summary>
    /// The event fired when the process has been completed
    /// </summary>
    public event System.Action onDestructionComplete;
    /// <summary>
    /// True if hold but not realeased after completion
    /// </summary>
    private bool isWaitingForRelease;
    /// <summary>
    /// The current time
    /// </summary>
    private float currentCompletion;
    /// <summary>
    /// True if pointer is down, false otherwise 
    /// </summary>
    private bool isDown;
    /// <summary>
    /// The track editor
    /// </summary>
    private TrackEditor editor;
    public void OnPointerDown(PointerEventData eventData)
    {
        isDown = true;

    }
    public void OnPointerExit(PointerEventData eventData)
    {
        isDown = false;
    }
    public void OnPointerUp(PointerEventData eventData)
    {
        isDown = false;
    }
    private void Start()
    {
        editor = Game.i.gameObject.GetComponent<TrackEditor>();
    }
    /// <summary>
    /// A paralyzed editor or an open pause menu counts as a release, which drops the progress back
    /// to zero.
    /// </summary>
    private void Update()
    {
        if (TrackEditor.IsParalyzed || editor.isPauseMenuOpen) isDown = false;

        if (isDown)
        {
            currentCompletion += Time.deltaTime;
            // Once the hold passes timeToCompletion, the event fires on that frame and
            // isWaitingForRelease zeroes the timer, so it fires again only after another full
            // hold. With 1.5 it fires after 1.5 seconds of holding.
            if (currentCompletion > timeToCompletion)
            {
                isWaitingForRelease = true;
                onDestructionComplete?.Invoke();
            }
        }
        else
        {
            currentCompletion = 0;
            isWaitingForRelease = false;
        }

        if (isWaitingForRelease)
        {
            currentCompletion = 0;
        }

        // Fills from 0 to 1 while holding; it reads 0 while waiting for release.
        progressBar.value = currentCompletion / timeToCompletion;
    }
    public void OnSelect(BaseEventData eventData)
    {
    }
    public void OnDeselect(BaseEventData eventData)
    {
    }
}
