// Stand-in for Unity's UI package, namespace UnityEngine.UI (not served by any registry): the
// selectable controls keep their state (interactable, navigation, value, isOn) and raise their
// events; Select makes the control the EventSystem's selection; a click or submit sent to a Button
// or Toggle presses it. Nothing is drawn and no input module moves the selection.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public struct Navigation
	{
		public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }

		public Mode mode;
		public Selectable selectOnUp;
		public Selectable selectOnDown;
		public Selectable selectOnLeft;
		public Selectable selectOnRight;
	}

	public class Selectable : UIBehaviour
	{
		public bool interactable = true;
		public Navigation navigation = new Navigation { mode = Navigation.Mode.Automatic };
		public Graphic targetGraphic;

		public Image image
		{
			get
			{
				if (targetGraphic == null)
					targetGraphic = GetComponent<Graphic>();
				return targetGraphic as Image;
			}
		}

		public virtual void Select()
		{
			if (EventSystem.current == null || EventSystem.current.alreadySelecting)
				return;
			EventSystem.current.SetSelectedGameObject(gameObject);
		}

		protected bool IsPressable()
		{
			return isActiveAndEnabled && interactable;
		}
	}

	public class Button : Selectable, IPointerClickHandler, ISubmitHandler
	{
		[Serializable]
		public class ButtonClickedEvent : UnityEvent { }

		public ButtonClickedEvent onClick = new ButtonClickedEvent();

		public virtual void OnPointerClick(PointerEventData eventData)
		{
			if (eventData.button == PointerEventData.InputButton.Left && IsPressable())
				onClick.Invoke();
		}

		public virtual void OnSubmit(BaseEventData eventData)
		{
			if (IsPressable())
				onClick.Invoke();
		}
	}

	public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
	{
		[Serializable]
		public class ToggleEvent : UnityEvent<bool> { }

		public ToggleEvent onValueChanged = new ToggleEvent();

		private bool m_IsOn;
		public bool isOn
		{
			get { return m_IsOn; }
			set
			{
				if (m_IsOn == value)
					return;
				m_IsOn = value;
				onValueChanged.Invoke(m_IsOn);
			}
		}

		public virtual void OnPointerClick(PointerEventData eventData)
		{
			if (eventData.button == PointerEventData.InputButton.Left && IsPressable())
				isOn = !isOn;
		}

		public virtual void OnSubmit(BaseEventData eventData)
		{
			if (IsPressable())
				isOn = !isOn;
		}
	}

	public class Slider : Selectable
	{
		[Serializable]
		public class SliderEvent : UnityEvent<float> { }

		public SliderEvent onValueChanged = new SliderEvent();
		public RectTransform handleRect;
		public float minValue = 0f;
		public float maxValue = 1f;

		private float m_Value;
		public float value
		{
			get { return m_Value; }
			set
			{
				float v = Mathf.Clamp(value, minValue, maxValue);
				if (m_Value == v)
					return;
				m_Value = v;
				onValueChanged.Invoke(m_Value);
			}
		}
	}
}
