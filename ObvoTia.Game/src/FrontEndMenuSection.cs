/*
 * Pairs a FrontEnd state with a container and a background color. When isMultiColored is set,
 * Update sweeps the hue slowly and keeps the brightness between 0.5 and 1.
 */
using UnityEngine;

public class FrontEndMenuSection : MonoBehaviour
{
	public RectTransform container;

	public Color color;

	public FrontEnd.EState state;

	public bool isMultiColored;

	private void Update()
	{
		float t = Time.time * 0.1f;
		if (isMultiColored)
		{
			color = Color.HSVToRGB(Mathf.Abs(Mathf.Sin(t)), 1, 1 - Mathf.Abs(Mathf.Sin(t * 2)) / 2);
		}
	}
}
