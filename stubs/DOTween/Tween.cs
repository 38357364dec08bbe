// Stand-in for DOTween (DG.Tweening, not served by any registry): tweens move a value from where
// it is when they start to their end value over their duration, eased, stepped by a hidden
// component in the engine's frame loop; when one ends its OnComplete callback runs. A tween
// whose target was destroyed is killed.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
	public delegate void TweenCallback();

	public enum Ease { Unset, Linear, OutQuad, InBounce }

	public abstract class Tween
	{
		internal TweenCallback onComplete;
		internal Ease ease = Ease.Unset;
		internal bool active;

		internal abstract bool Step(float deltaTime);

		internal void Remove()
		{
			active = false;
			DOTween.tweens.Remove(this);
		}
	}

	public sealed class Sequence : Tween
	{
		internal Sequence() { }

		internal override bool Step(float deltaTime)
		{
			return true;
		}
	}

	public class Tweener : Tween
	{
		private readonly UnityEngine.Object target;
		private readonly float duration;
		private readonly Func<Action<float>> startup;
		private Action<float> setter;
		private float elapsed;

		// startup reads the start value when the tween first steps and returns the setter of the
		// eased progress (0 to 1).
		internal Tweener(UnityEngine.Object target, float duration, Func<Action<float>> startup)
		{
			this.target = target;
			this.duration = duration;
			this.startup = startup;
			DOTween.Add(this);
		}

		internal override bool Step(float deltaTime)
		{
			if (target == null)
			{
				Remove();
				return false;
			}
			if (setter == null)
				setter = startup();
			elapsed += deltaTime;
			float p = duration <= 0f ? 1f : Mathf.Clamp01(elapsed / duration);
			setter(DOTween.Evaluate(ease, p));
			return p >= 1f;
		}
	}

	public static class DOTween
	{
		internal static readonly List<Tween> tweens = new List<Tween>();

		internal static void Add(Tween t)
		{
			t.active = true;
			tweens.Add(t);
			if (runner == null)
			{
				var go = new GameObject("[DOTween]");
				UnityEngine.Object.DontDestroyOnLoad(go);
				runner = go.AddComponent<DOTweenComponent>();
			}
		}

		private static DOTweenComponent runner;

		internal static void Update(float deltaTime)
		{
			foreach (var t in tweens.ToArray())
			{
				if (!t.active || !t.Step(deltaTime))
					continue;
				t.Remove();
				t.onComplete?.Invoke();
			}
		}

		internal static float Evaluate(Ease ease, float t)
		{
			switch (ease)
			{
				case Ease.Linear:
					return t;
				case Ease.InBounce:
					return 1f - OutBounce(1f - t);
				default:
					return -t * (t - 2f);
			}
		}

		private static float OutBounce(float t)
		{
			if (t < 1f / 2.75f)
				return 7.5625f * t * t;
			if (t < 2f / 2.75f)
			{
				t -= 1.5f / 2.75f;
				return 7.5625f * t * t + 0.75f;
			}
			if (t < 2.5f / 2.75f)
			{
				t -= 2.25f / 2.75f;
				return 7.5625f * t * t + 0.9375f;
			}
			t -= 2.625f / 2.75f;
			return 7.5625f * t * t + 0.984375f;
		}
	}

	internal class DOTweenComponent : MonoBehaviour
	{
		private void Update()
		{
			DOTween.Update(Time.deltaTime);
		}
	}
}
