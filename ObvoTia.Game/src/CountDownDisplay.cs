/*
 * Drives the race countdown panel each frame: it is scaled to zero outside a game and tinted with
 * the local player's first car color. It shows only the step image whose index equals the
 * countdown value, and eases down on screen during the countdown phase and back up otherwise.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;
using static Game;

public class CountDownDisplay : MonoBehaviour {
    public RectTransform rt;

    public Image[] countDownSteps;
    public Image background;

    public float offScreenY = 50;
    public float inScreenY = -60;
    public float lerpSpeed = 20;

    int previousStep = 0;

    void Start() {

    }

    void Update() {
        if (Game.i.isInGame) {
            rt.localScale = Vector3.one;
            var driver = Game.i.localPlayer;
            background.color = Game.CAR_COLORS[(int) driver.colors[0]];
        } else {
            rt.localScale = Vector3.zero;
        }
        UpdateCountdown();
        
        if (race.raceStep == Race.ERaceStep.COUNTDOWN) {
            rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, Mathf.Lerp(rt.anchoredPosition.y, inScreenY, lerpSpeed * Time.deltaTime));
        } else {
            rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, Mathf.Lerp(rt.anchoredPosition.y, offScreenY, lerpSpeed * Time.deltaTime));
        }

    }

    void UpdateCountdown() {
        for (var i = 0; i < countDownSteps.Length; i++) {
            countDownSteps[i].enabled = race.countdown == i;
        }
        // Leaving zero plays no sound; reaching zero plays the high tone, and any other change
        // plays the low one.
        if (previousStep != 0 && previousStep != race.countdown) {
            SoundPlayer.Play(race.countdown == 0 ? "sfx_countdown_high" : "sfx_countdown_low");
        }
        previousStep = race.countdown;
    }
}
