/*
 * One row in the games browser. Enable and Disable set a flag that Update turns into a horizontal
 * grow or collapse of the row, while isSelected fades a highlight background. Pointer enter and UI
 * selection both go through browser.Select; pointer exit and deselect both clear the highlight.
 * Set fills the title, player icons and condition sprites, and the row's button asks the browser
 * to connect.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

public class FrontEndLobbyElement : MonoBehaviour,IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
{
	public GamesBrowser browser;
	public Button selectButton;
	public List<Image> playerImages = new List<Image>();
	public Image tod, environment;
	public TextMeshProUGUI text;
	public float expandSpeed = 20;
	public Image selectionBackground;
	public float selectionFadeSpeed = 10;
	public bool isSelected
	{
		get;
		private set;
	}
	RectTransform rt;
	bool isEnabled;
	private void OnEnable()
	{
		// Each enable starts the row collapsed to zero width and unselected, so it shows only
		// after Enable is called.
		rt.localScale = Vector3.one - Vector3.right;
		isSelected = false;
	}
	private void Awake()
    {
		rt = GetComponent<RectTransform>();

		selectButton.onClick.AddListener(() => {
			SoundPlayer.Play("sfx_ui_heavy_confirm");
			browser.ConnectToSelected();
		});
    }
    private void Update()
	{
		if (isEnabled)
		{
			if (rt.localScale.x < 1)
			{
				// Example: with expandSpeed 20 at 60 fps, each frame adds about 0.33, so the row
				// opens in about three frames and is snapped to exactly 1 on the next.
				rt.localScale = new Vector3(rt.localScale.x + expandSpeed * Time.deltaTime, rt.localScale.y, rt.localScale.z);
			}
			else
			{
				rt.localScale = Vector3.one;
			}
		}
		else
		{
			if (rt.localScale.x > 0)
			{
				rt.localScale = new Vector3(rt.localScale.x - expandSpeed * Time.deltaTime, rt.localScale.y, rt.localScale.z);
			}
			else
			{
				rt.localScale = Vector3.one - Vector3.right;
			}

		}

		// Each frame the alpha moves a fraction of the way toward 1 or 0, which gives an eased
		// fade.
		selectionBackground.color = new Color(1, 1, 1, Mathf.Lerp(selectionBackground.color.a, (isSelected ? 1 : 0), Time.deltaTime * selectionFadeSpeed));
	}

	public void Set(string title, int players, MonoNetwork.BroadcastLobbyAdditionalInfo info)
	{
		text.text = title.Truncate(30);
		// Icons are shown for the first players slots. A slot's color is set only when info
		// carries a color for it, so other slots keep their previous color.
		for (int i = 0; i < playerImages.Count; i++)
		{
			playerImages[i].gameObject.SetActive((i < players));
			if (info.playerColors.Count > i)
			{
				playerImages[i].color = info.playerColors[i].Color;
			}
		}

		// Find returns the first library entry whose type matches the lobby's setting.
		tod.sprite = Game.i.library.todSprites.Find(o => o.type == info.lightSetting).sprite;
		environment.sprite = Game.i.library.environmentSprites.Find(o => o.type == info.environment).sprite;
	}

	public void Disable()
	{
		isEnabled = false;
		isSelected = false;
	}

	public void Enable()
	{
		isEnabled = true;
	}

	public void Select()
	{
		isSelected = true;
	}

	public void Deselect()
	{
		isSelected = false;
	}

	public bool IsDisabled()
	{
		return !isEnabled;
	}

	public void OnPointerEnter(PointerEventData eventData)
	{
		browser.Select(this);
	}

	public void OnPointerExit(PointerEventData eventData)
	{
		Deselect();
	}

	/// <summary>
	/// OnPointerEnter ignores its argument, so passing null is enough here.
	/// </summary>
	public void OnSelect(BaseEventData eventData)
	{
		OnPointerEnter(null);
	}

	public void OnDeselect(BaseEventData eventData)
	{
		OnPointerExit(null);
	}
}
