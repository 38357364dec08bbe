/*
 * Rocket boost: a coroutine adds acceleration and speed bonuses to the vehicle for duration
 * seconds while raising the particle emission, then removes the bonuses.
 */
using Newtonsoft.Json.Bson;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class RocketPowerUp : PowerUp {
    public float accelerationBoost = 1;
    public float speedBoost = 5;
    public float duration = 5;
    public float changeSpeed = 20;
    public ParticleSystem shuriken;

    private void Start() {
        ParticleSystem.EmissionModule em = shuriken.emission;
        // Emission starts at zero, so particles appear only during a boost.
        em.rateOverTime = 0;
    }

    #region OVERRIDES

    public override EType GetPowerUpType() {
        return EType.ROCKET;
    }

	public override void OnTrigger(Vehicle vehicle, Driver driver) {
        StartCoroutine(RocketBoost(vehicle));
    }


    IEnumerator RocketBoost(Vehicle vehicle) {
        ParticleSystem.EmissionModule em = shuriken.emission;
        // The bonuses are added and later subtracted, so overlapping boosts stack.
        vehicle.powerUpAccelerationBonuses += accelerationBoost;
        vehicle.powerUpMaxSpeedBonuses += speedBoost;
        float time = 0;

        SoundPlayer.PlaySoundAttached("sfx_powerup_rocket_boost", vehicle.transform, SoundPlayer.EChannelType.SFX, 0.7f, true, false);

        while (time < duration) {
            // Each frame closes a fraction changeSpeed*deltaTime of the gap to 100: at 20 and 60
            // fps, the first frame goes from 0 to about 33.
            em.rateOverTime = Mathf.Lerp(em.rateOverTime.constant, 100, changeSpeed * Time.deltaTime);
            time += Time.deltaTime;
            yield return new WaitForEndOfFrame();
        }

        vehicle.powerUpAccelerationBonuses -= accelerationBoost;
        vehicle.powerUpMaxSpeedBonuses -= speedBoost;
        // Emission stops only when no acceleration bonus remains.
        em.rateOverTime = vehicle.powerUpAccelerationBonuses > 0 ? em.rateOverTime : 0;
    }

    #endregion
}
