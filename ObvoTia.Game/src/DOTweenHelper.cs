using DG.Tweening;
using UnityEngine;

/// <summary>
/// Short feedback animations for UI elements.
/// </summary>
public static class DOTweenHelper
{
	private const float BOUNCE_SCALE = 1.2f;
	private const float BOUNCE_TIME = 0.2f;
	private const float JIGGLE_ANGLE = 10f;
	private const float JIGGLE_TIME = 0.08f;

	/// <summary>
	/// Grows the element a little and brings it back to its normal size.
	/// </summary>
	public static void Bounce(this RectTransform rectTransform)
	{
		rectTransform.DOScale(BOUNCE_SCALE, BOUNCE_TIME / 2).OnComplete(() =>
			rectTransform.DOScale(1f, BOUNCE_TIME / 2));
	}

	/// <summary>
	/// Tilts the element one way, then the other, then back straight.
	/// </summary>
	public static void Jiggle(this RectTransform rectTransform)
	{
		rectTransform.DOLocalRotate(Vector3.forward * JIGGLE_ANGLE, JIGGLE_TIME).OnComplete(() =>
			rectTransform.DOLocalRotate(Vector3.back * JIGGLE_ANGLE, JIGGLE_TIME * 2).OnComplete(() =>
				rectTransform.DOLocalRotate(Vector3.zero, JIGGLE_TIME)));
	}
}
