/*
 * Selects this object in the event system when the pointer enters it; OnSelect plays the
 * navigation sound.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class SelectOnHover : MonoBehaviour, IPointerEnterHandler
{
    public void OnSelect(BaseEventData data) => SoundPlayer.Play("sfx_ui_navigate", SoundPlayer.EChannelType.SFX);

    public void OnPointerEnter(PointerEventData eventData)
    {
        EventSystem.current.SetSelectedGameObject(gameObject);
    }
}
