/*
 * Keeps the graphic white and pulses its alpha along a sine between 0 and 1.
 */
using UnityEngine;
using UnityEngine.UI;

public class SineOpacity : MonoBehaviour {
    public MaskableGraphic graphic;

    void Update() {
        graphic.color = new Color(1f, 1f, 1f, (Mathf.Sin(Time.time * 3f) + 1f) / 2f);
    }
}
