/*
 * Base for power-ups: each one reports its EType and acts when triggered with the using vehicle
 * and driver.
 */
using UnityEngine;
using TMPro;
using static Disk;

public abstract class PowerUp : MonoBehaviour {
    public abstract EType GetPowerUpType();
    public abstract void OnTrigger(Vehicle vehicle, Driver driver);
    public enum EType {
        ROCKET, ELECTRIC, OIL, ICE, NONE
    }
}
