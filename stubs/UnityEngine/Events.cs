// Stand-in for the Unity engine (UnityEngine.CoreModule): UnityEvent and UnityAction. An event keeps its
// runtime listeners and calls them in the order they were added; listeners are not copied by Instantiate.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
	public delegate void UnityAction();
	public delegate void UnityAction<T0>(T0 arg0);
	public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
	public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

	[Serializable]
	public abstract class UnityEventBase
	{
		[NonSerialized] internal List<Delegate> listeners = new List<Delegate>();
		internal List<Delegate> Listeners => listeners ??= new List<Delegate>();
		public void RemoveAllListeners() => Listeners.Clear();
		public int GetPersistentEventCount() => 0;
		protected void InvokeAll(Action<Delegate> call)
		{
			foreach (var d in Listeners.ToArray()) call(d);
		}
	}

	[Serializable]
	public class UnityEvent : UnityEventBase
	{
		public void AddListener(UnityAction call) => Listeners.Add(call);
		public void RemoveListener(UnityAction call) => Listeners.Remove(call);
		public void Invoke() => InvokeAll(d => ((UnityAction)d)());
	}

	[Serializable]
	public class UnityEvent<T0> : UnityEventBase
	{
		public void AddListener(UnityAction<T0> call) => Listeners.Add(call);
		public void RemoveListener(UnityAction<T0> call) => Listeners.Remove(call);
		public void Invoke(T0 arg0) => InvokeAll(d => ((UnityAction<T0>)d)(arg0));
	}

	[Serializable]
	public class UnityEvent<T0, T1> : UnityEventBase
	{
		public void AddListener(UnityAction<T0, T1> call) => Listeners.Add(call);
		public void RemoveListener(UnityAction<T0, T1> call) => Listeners.Remove(call);
		public void Invoke(T0 arg0, T1 arg1) => InvokeAll(d => ((UnityAction<T0, T1>)d)(arg0, arg1));
	}
}
