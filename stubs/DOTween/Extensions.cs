// Stand-in for DOTween (DG.Tweening, not served by any registry): the shortcuts that start tweens
// on transforms and UI graphics, and the settings and control of a tween.
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
	public static class ShortcutExtensions
	{
		public static Tweener DOScale(this Transform target, float endValue, float duration)
		{
			return new Tweener(target, duration, () =>
			{
				Vector3 s = target.localScale;
				return p => target.localScale = Vector3.Lerp(s, Vector3.one * endValue, p);
			});
		}

		public static Tweener DOLocalRotate(this Transform target, Vector3 endValue, float duration)
		{
			return new Tweener(target, duration, () =>
			{
				Quaternion s = target.localRotation;
				Quaternion e = Quaternion.Euler(endValue);
				return p => target.localRotation = Quaternion.Slerp(s, e, p);
			});
		}

		public static Tweener DOSizeDelta(this RectTransform target, Vector2 endValue, float duration)
		{
			return new Tweener(target, duration, () =>
			{
				Vector2 s = target.sizeDelta;
				return p => target.sizeDelta = Vector2.Lerp(s, endValue, p);
			});
		}

		public static Tweener DOColor(this Graphic target, Color endValue, float duration)
		{
			return new Tweener(target, duration, () =>
			{
				Color s = target.color;
				return p => target.color = Color.Lerp(s, endValue, p);
			});
		}
	}

	public static class TweenSettingsExtensions
	{
		public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween
		{
			t.onComplete = action;
			return t;
		}

		public static T SetEase<T>(this T t, Ease ease) where T : Tween
		{
			t.ease = ease;
			return t;
		}
	}

	public static class TweenExtensions
	{
		/// <summary>
		/// Takes no complete flag, unlike DOTween's Kill(bool complete = false), so a tween can't
		/// be finished and have its OnComplete run as it is killed.
		/// </summary>
		public static void Kill(this Tween t)
		{
			t.Remove();
		}
	}
}
