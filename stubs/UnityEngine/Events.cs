// Stand-in for the Unity engine (UnityEngine.CoreModule): UnityEvent and UnityAction. An event keeps its
// runtime listeners and calls them in the order they were added; listeners are not copied by Instantiate.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
	public delegate void UnityAction();
	public delegate void UnityAction<T0>(T0 arg0);
	public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

	[Serializable]
	public abstract class UnityEventBase
	{
		[NonSerialized] internal List<Delegate> listeners = new List<Delegate>();
		internal List<Delegate> Listeners => listeners ??= new List<Delegate>();
		protected void InvokeAll(Action<Delegate> call)
		{
			foreach (var d in Listeners.ToArray()) call(d);
		}
	}

	[Serializable]
	public class UnityEvent : UnityEventBase
	{
		public void AddListener(UnityAction call) => Listeners.Add(call);
		public void Invoke() => InvokeAll(d => ((UnityAction)d)());
	}

	[Serializable]
	public class UnityEvent<T0> : UnityEventBase
	{
		public void AddListener(UnityAction<T0> call) => Listeners.Add(call);
		public void Invoke(T0 arg0) => InvokeAll(d => ((UnityAction<T0>)d)(arg0));
	}
}
