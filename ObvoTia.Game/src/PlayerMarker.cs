/*
 * References for one floating marker: name label, background images and fading group.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PlayerMarker : MonoBehaviour
{
	public TextMeshProUGUI text;
	public Image[] backgrounds;
	public CanvasGroup group;
}
