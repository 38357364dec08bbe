/*
 * Forwards pointer and UI navigation events on a slot to its LobbyPlayerElement: hover and select
 * enter the slot, exit and deselect leave it, and a left click or submit acts on it.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class LobbyPlayerElementButton : MonoBehaviour, IPointerEnterHandler, IEventSystemHandler, IPointerExitHandler, IPointerClickHandler, ISelectHandler, ISubmitHandler, IDeselectHandler
{
    public LobbyPlayerElement element;

    public void OnPointerExit(PointerEventData eventData)
    {
        element.ExitSelection();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        element.EnterSelection();
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // Right and middle clicks do nothing.
        if (eventData.button == PointerEventData.InputButton.Left)
        {
            element.Submit();
        }
    }

    public void OnSelect(BaseEventData eventData)
    {
        element.EnterSelection();
    }

    public void OnSubmit(BaseEventData eventData)
    {
        element.Submit();
    }

    public void OnDeselect(BaseEventData eventData)
    {
        element.ExitSelection();
    }
}
