// Stand-in for Unity's TextMeshPro package, namespace TMPro (not served by any registry): the input
// field keeps its text and raises onValueChanged when the text changes; onSubmit is raised by
// whoever submits it (the keyboard's Enter in the engine). Nothing is drawn.
using System;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
	public class TMP_InputField : Selectable
	{
		[Serializable]
		public class OnChangeEvent : UnityEvent<string> { }
		[Serializable]
		public class SubmitEvent : UnityEvent<string> { }

		public OnChangeEvent onValueChanged = new OnChangeEvent();
		public SubmitEvent onSubmit = new SubmitEvent();

		private string m_Text = string.Empty;
		public string text
		{
			get { return m_Text; }
			set
			{
				string v = value ?? string.Empty;
				if (m_Text == v)
					return;
				m_Text = v;
				onValueChanged.Invoke(m_Text);
			}
		}
	}
}
