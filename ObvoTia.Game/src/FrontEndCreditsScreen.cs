/*
 * Crossfades the front end and credits canvas groups from rt's x scale; for example, a scale of
 * 0.25 gives alphas of 0.75 and 0.25. Both alphas are clamped at 0.01 so neither reaches zero. Car
 * sounds are switched off when the screen is disabled, and a gamepad user is given this object as
 * the selection when nothing is selected.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

public class FrontEndCreditsScreen : MonoBehaviour
{
	public CanvasGroup frontEndCanvasGroup;
	public Vehicle[] cars;
	public RectTransform rt;
	public CanvasGroup creditsCanvasGroup;
	public FrontEnd frontEnd;
	public TextMeshProUGUI bigNameCredit;
	private void OnEnable()
	{
		bigNameCredit.text = Localization.Get("CREDITS/A_GAME_BY").Format("CONTACT@STUDIO.EXAMPLE");
	}
	private void OnDisable()
	{
		foreach (var c in cars)
		{
			c.ToggleSound(false);
		}
	}

	private void Update()
	{
		frontEndCanvasGroup.alpha = Mathf.Clamp(1 - rt.localScale.x, 0.01f, 1);
		creditsCanvasGroup.alpha = Mathf.Clamp(rt.localScale.x, 0.01f, 1);
		EnsureSelection();
	}

	private void EnsureSelection()
	{

		if (!Game.i.hasAtLeastOneGamepad)
		{
			return;
		}

		if (EventSystem.current.currentSelectedGameObject == null)
		{
			EventSystem.current.SetSelectedGameObject(gameObject);
		}
	}
}
