/*
 * Electric zap power-up: OnTrigger records the user's driver and vehicle, then starts a coroutine
 * that enables zapping, the effect object and an ambient sound for zapTime seconds. While zapping
 * is enabled, other vehicles entering the trigger are queued. Update shocks each queued vehicle
 * every frame with a jagged line, a push away from the user and an impact effect, and drops it
 * once it is farther than zapContinuousRange. The line's alpha and width fade every frame, so it
 * disappears soon after shocks stop.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class ZapPowerUp : PowerUp {
    public float zapTime = 4;
    public float fadeOutSpeed = 3;
    public int zapBreaks = 3;
    public float maxWidth = 0.3f;
    public float zapForce = 50;
    public float zapContinuousRange = 3;

    public GameObject zapFX;
    public CollisionEventTransmitter trigger;
    public LineRenderer zapShockRenderer;
    public ParticleSystem zapImpactShuriken;

    List<Vehicle> vehiclesToShock = new List<Vehicle>();
    bool isEnabled;
    Driver concernedDriver;
    Vehicle concernedVehicle;

    private void Awake() {
        zapFX.SetActive(false);
        trigger.onTriggerEnter += Trigger_onTriggerEnter;
    }

    private void Trigger_onTriggerEnter(Collider obj) {
        // Entries are ignored unless a zap is running and a driver has been set.
        if (!isEnabled) return;
        if (!concernedDriver) return;
        Vehicle vehicle = obj.gameObject.GetComponent<Vehicle>();
        if (vehicle && ( vehicle != concernedVehicle)) {
            vehiclesToShock.Add(vehicle);
        }
    }

    void Update() {
        zapShockRenderer.startColor = new Color(1, 1, 1, Mathf.Max(0, zapShockRenderer.startColor.a - Time.deltaTime * fadeOutSpeed));
        zapShockRenderer.startWidth = Mathf.Clamp(zapShockRenderer.startWidth - Time.deltaTime * fadeOutSpeed, 0, 1);
        zapShockRenderer.endWidth = Mathf.Clamp(zapShockRenderer.endWidth - Time.deltaTime * fadeOutSpeed, 0, 1);
        if (isEnabled) {
            // The loop runs over a copy because vehicles may be removed inside it.
            foreach (Vehicle vehicle in vehiclesToShock.ToArray()) {
                SoundPlayer.PlaySoundAttached("sfx_powerup_zap_hit", transform, SoundPlayer.EChannelType.SFX, 1, true, false);
                zapShockRenderer.startColor = Color.white;
                Vector3 victimPosition = vehicle.transform.position;
                Vector3 myPosition = concernedVehicle.transform.position;
                List<Vector3> breaks = new List<Vector3> { myPosition };
                for (int i = 0; i < zapBreaks; i++) {
                    // Break points sit at (i+1)/(zapBreaks+2) of the way to the victim, each
                    // shifted by one random offset from -1 to 1 applied to all axes. With 3
                    // breaks, they sit at 1/5, 2/5 and 3/5, leaving a longer final segment.
                    breaks.Add(Vector3.Lerp(myPosition, victimPosition, (i + 1.0f)/(zapBreaks + 2)) + (Vector3.one * ((Random.value * 2) - 1)));
                }
                breaks.Add(victimPosition);
                zapShockRenderer.positionCount = breaks.Count;
                zapShockRenderer.SetPositions(breaks.ToArray());
                zapShockRenderer.startWidth = maxWidth;
                zapShockRenderer.endWidth = maxWidth;
                // Acceleration mode ignores the victim's mass; the push points from the user to
                // the victim and is applied at the user's position.
                vehicle.Body.AddForceAtPosition(zapForce * (victimPosition - myPosition).normalized, myPosition, ForceMode.Acceleration);
                zapImpactShuriken.transform.position = victimPosition;
                zapImpactShuriken.Play();
                // The impact particles face back toward the user.
                zapImpactShuriken.transform.forward = (myPosition - victimPosition).normalized;
                // Vehicles still in range stay queued and are shocked again next frame.
                if (Vector3.Distance(vehicle.transform.position, concernedVehicle.transform.position) > zapContinuousRange) {
                    vehiclesToShock.Remove(vehicle);
                }
            }
        }
    }

    #region OVERRIDES

    public override EType GetPowerUpType() {
        return EType.ELECTRIC;
    }

	public override void OnTrigger(Vehicle vehicle, Driver driver) {
        concernedDriver = driver;
        concernedVehicle = vehicle;
        StartCoroutine(StartZapping());
	}
    #endregion

    IEnumerator StartZapping() {
        isEnabled = true;
        AudioSource sound = SoundPlayer.PlaySoundAttached("bgs_powerup_zap_ambient", transform, SoundPlayer.EChannelType.BGS, 1, false, true);
        zapFX.SetActive(true);
        yield return new WaitForSeconds(zapTime);
        zapFX.SetActive(false);
        // Clearing this stops both queueing in the trigger and shocking in Update.
        isEnabled = false;
        SoundPlayer.StopSound(sound, true);
    }
}
