/*
 * Each frame, shows the local driver's speed as a radial fill and a rounded kph label, and hides
 * the gauge, its background and the text outside a game.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System;

public class Speedometer : MonoBehaviour
{
  public Image slider;
  public GameObject sliderBackground;
  public TextMeshProUGUI text;
  public float factor = 4.0f;
  
  void Update()
  {
    if(!Game.i.isInGame)
    {
      slider.gameObject.SetActive(false);
      text.enabled = false;
      sliderBackground.SetActive(false);
      return;
    }
    Driver localPlayer = Game.i.localPlayer;
    if(localPlayer == null)
    {
      // Returning here leaves the gauge's visibility as it was on the previous frame.
      return;
    }
    slider.gameObject.SetActive(true);
    text.enabled = true;
    sliderBackground.SetActive(true);
    System.Tuple<float, float> spd = localPlayer.GetSpeed();
    // Item2 is mapped into a quarter-to-three-quarter fill band; an Item2 of 0 gives 0.25 and 1
    // gives 0.75.
    slider.fillAmount = (spd.Item2 / 2.0f) + 0.25f;
    text.text = $"{Mathf.Round(spd.Item1 * factor)} kph";
  }
}
