// Stand-in for Unity's UI package, namespace UnityEngine.EventSystems (not served by any registry):
// the current EventSystem with its selection, which sends OnDeselect and OnSelect to the objects'
// handlers, the event data, the handler interfaces and EventTrigger. No input module: pointer and
// submit events reach the handlers only when a caller sends them. The pointer is over a game object
// when Input.mousePosition falls in the rect of an active raycast-target Graphic under a Canvas, the
// rect placed at the Graphic's position in screen pixels, as on an overlay canvas.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
	public interface IEventSystemHandler { }
	public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
	public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
	public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
	public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
	public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
	public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
	public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
	public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }

	public class BaseEventData
	{
		public BaseEventData(EventSystem eventSystem) { }
	}

	public class PointerEventData : BaseEventData
	{
		public enum InputButton { Left = 0, Right = 1, Middle = 2 }

		public InputButton button;

		public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
	}

	public abstract class UIBehaviour : MonoBehaviour
	{
	}

	public class EventSystem : UIBehaviour
	{
		private static EventSystem m_Current;
		private GameObject m_CurrentSelected;
		private bool m_SelectionGuard;

		// The scene's EventSystem; one is made on first use when the scene holds none.
		public static EventSystem current
		{
			get
			{
				if (m_Current == null)
					m_Current = new GameObject("EventSystem").AddComponent<EventSystem>();
				return m_Current;
			}
		}

		public GameObject currentSelectedGameObject { get { return m_CurrentSelected; } }

		public bool alreadySelecting { get { return m_SelectionGuard; } }

		public bool IsPointerOverGameObject()
		{
			foreach (var g in FindObjectsOfType<UnityEngine.UI.Graphic>())
				if (g.isActiveAndEnabled && g.raycastTarget && g.GetComponentInParent<Canvas>() != null && g.rectTransform.rect.Contains(Input.mousePosition - g.transform.position))
					return true;
			return false;
		}

		private void OnEnable()
		{
			if (m_Current == null)
				m_Current = this;
		}

		private void OnDisable()
		{
			if (m_Current == this)
				m_Current = null;
		}

		public void SetSelectedGameObject(GameObject selected)
		{
			if (m_SelectionGuard)
			{
				Debug.LogError("Attempting to select " + selected + " while already selecting an object.");
				return;
			}
			m_SelectionGuard = true;
			if (selected != m_CurrentSelected)
			{
				var data = new BaseEventData(this);
				foreach (var h in Handlers<IDeselectHandler>(m_CurrentSelected))
					h.OnDeselect(data);
				m_CurrentSelected = selected;
				foreach (var h in Handlers<ISelectHandler>(m_CurrentSelected))
					h.OnSelect(data);
			}
			m_SelectionGuard = false;
		}

		// The active and enabled components of the object that handle T, as the engine sends events.
		internal static List<T> Handlers<T>(GameObject go) where T : class, IEventSystemHandler
		{
			var result = new List<T>();
			if (go == null || !go.activeInHierarchy)
				return result;
			foreach (var c in go.GetComponents<Component>())
			{
				var b = c as Behaviour;
				if (c is T handler && (b == null || b.isActiveAndEnabled))
					result.Add(handler);
			}
			return result;
		}
	}

	public enum EventTriggerType
	{
		PointerEnter = 0,
		PointerExit = 1,
		PointerDown = 2,
		PointerUp = 3,
		PointerClick = 4,
	}

	public class EventTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler
	{
		[Serializable]
		public class TriggerEvent : UnityEvent<BaseEventData> { }

		[Serializable]
		public class Entry
		{
			public EventTriggerType eventID = EventTriggerType.PointerClick;
			public TriggerEvent callback = new TriggerEvent();
		}

		public List<Entry> triggers = new List<Entry>();

		private void Execute(EventTriggerType id, BaseEventData eventData)
		{
			foreach (var entry in triggers.ToArray())
				if (entry.eventID == id && entry.callback != null)
					entry.callback.Invoke(eventData);
		}

		public virtual void OnPointerEnter(PointerEventData eventData) { Execute(EventTriggerType.PointerEnter, eventData); }
		public virtual void OnPointerExit(PointerEventData eventData) { Execute(EventTriggerType.PointerExit, eventData); }
		public virtual void OnPointerDown(PointerEventData eventData) { Execute(EventTriggerType.PointerDown, eventData); }
		public virtual void OnPointerUp(PointerEventData eventData) { Execute(EventTriggerType.PointerUp, eventData); }
		public virtual void OnPointerClick(PointerEventData eventData) { Execute(EventTriggerType.PointerClick, eventData); }
	}
}
