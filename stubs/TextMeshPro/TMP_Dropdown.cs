// Stand-in for Unity's TextMeshPro package, namespace TMPro (not served by any registry): the
// dropdown keeps its options and chosen index, and raises onValueChanged when the index changes.
// Nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
	public class TMP_Dropdown : Selectable
	{
		[Serializable]
		public class OptionData
		{
			public string text;
			public Sprite image;
		}

		[Serializable]
		public class DropdownEvent : UnityEvent<int> { }

		public List<OptionData> options = new List<OptionData>();
		public DropdownEvent onValueChanged = new DropdownEvent();

		private int m_Value;
		public int value
		{
			get { return m_Value; }
			set
			{
				if (value == m_Value || options.Count == 0)
					return;
				m_Value = Mathf.Clamp(value, 0, options.Count - 1);
				onValueChanged.Invoke(m_Value);
			}
		}

		public void AddOptions(List<OptionData> optionList)
		{
			options.AddRange(optionList);
		}

		public void ClearOptions()
		{
			options.Clear();
			m_Value = 0;
		}
	}
}
