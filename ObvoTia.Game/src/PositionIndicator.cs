/*
 * Each frame, shows the local player's race position and racer count on a badge tinted with their
 * first car colour, hidden by zero scale outside a valid in-game track.
 */
using UnityEngine;
using TMPro;

public class PositionIndicator : MonoBehaviour
{
	public TextMeshProUGUI positionText;
	public TextMeshProUGUI playerCountText;
	public RectTransform rt;
	public UnityEngine.UI.Image background;

	void Start()
	{

	}

	void Update()
	{
		if (Game.i.isInGame && TrackMaster.isValid)
		{
			rt.localScale = Vector3.one;
			background.color = Game.CAR_COLORS[(int)Game.i.localPlayer.colors[0]];
			// Black text on light tints (grayscale above 0.5) and white on dark ones keeps the
			// numbers readable.
			positionText.color = background.color.grayscale > 0.5f ? Color.black : Color.white;
			playerCountText.color = background.color.grayscale > 0.5f ? Color.black : Color.white;

			if (Game.race.raceStep == Race.ERaceStep.COUNTDOWN)
			{
				positionText.text = "-";
				playerCountText.text = "-";
				return;
			}

			int pos = Game.race.GetLocalPosition();

			// Puts the ordinal suffix in superscript after the position number, using TextMeshPro
			// rich text.
			positionText.text = string.Format("{0}<sup>{1}</sup>", pos.ToString(), pos.GetOrdinalSuffix());
			playerCountText.text = Game.race.GetAllPositions().Count.ToString();
		}
		else
		{
			rt.localScale = Vector3.zero;
		}
	}
}
