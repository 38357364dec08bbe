/*
 * Each frame, while in game on a valid track, shows the local player's lap out of the race's lap
 * count on a background in the car's first colour; otherwise the indicator hides itself by zero
 * scale.
 */
using TMPro;
using UnityEngine;

public class LapIndicator : MonoBehaviour
{
    public TextMeshProUGUI textMesh;
    public RectTransform rt;
    public UnityEngine.UI.Image background;

    private Driver driver;

    // Update is called once per frame
    void Update()
    {
        driver = Game.i.localPlayer;

        if (Game.i.isInGame && TrackMaster.isValid)
        {
            rt.localScale = Vector3.one;
            textMesh.text = string.Format(Localization.Get("race/lap"), driver.lap, Game.race.laps);
            background.color = Game.CAR_COLORS[(int)driver.colors[0]];
            // Black text on light colours and white on dark ones, for contrast.
            textMesh.color = background.color.grayscale > 0.5f ? Color.black : Color.white;
        }
        else
        {
            rt.localScale = Vector3.zero;
        }
    }
}
