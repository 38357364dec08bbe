/*
 * Hovering the pointer makes this button the event system's selection, and each selection plays
 * the UI navigation sound.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class AutoSelectButton : MonoBehaviour, IPointerEnterHandler, ISelectHandler {

    public void OnSelect(BaseEventData data) {
        SoundPlayer.Play("sfx_ui_navigate", SoundPlayer.EChannelType.SFX);
    }

    public void OnPointerEnter (PointerEventData eventData) {
        EventSystem.current.SetSelectedGameObject(gameObject);
    }

}
