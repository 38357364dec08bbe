/*
 * Ice-thrower power-up: OnTrigger stores the owning vehicle and starts a coroutine that plays the
 * particle effect and an ambient sound for iceTime seconds. While the particles are playing,
 * Update eases the cast direction toward the owner's facing, box-casts ahead and freezes the first
 * other driver's vehicle it hits for iceBlockTime seconds. The particle system's playing state is
 * the only link between the coroutine and Update. DisplayIceBlock and HideIceBlock separately show
 * or hide an ice-block mesh sized to a given vehicle.
 */
using System.Collections;
using UnityEngine;


public class IcePowerUp : PowerUp {
    public ParticleSystem iceShuriken;
    public float iceTime = 3f;
    public float iceBlockTime = 4f;
    public float iceRange = 4f;
    public GameObject iceBlockMesh;
    public Transform iceBlockMeshVisuals;

    Vehicle powerUpOwner;
    Vector3 iceCannonForward;

    private void Awake() {
        // Stopping here keeps isPlaying false until OnTrigger has set powerUpOwner, which Update
        // dereferences while playing.
        iceShuriken.Stop();
    }


    public void DisplayIceBlock(Vehicle vehicle) {
        iceBlockMesh.SetActive(true);
        // The mesh is 1.3 times the vehicle's largest collider; for example, a 2x1x4 collider
        // gives 2.6x1.3x5.2.
        iceBlockMeshVisuals.transform.localScale = vehicle.biggestCollider.size * 1.3f;
        iceBlockMeshVisuals.transform.localPosition = Vector3.up * 0.5f;
    }
    public void HideIceBlock(Vehicle vehicle) {
        iceBlockMesh.SetActive(false);
    }

    #region OVERRIDES
    public override EType GetPowerUpType() {
        return EType.ICE;
    }

    public override void OnTrigger(Vehicle vehicle, Driver driver) {
        powerUpOwner = vehicle;
        StartCoroutine(UseIceThrower());
    }
    #endregion

    void Update() {
        if (iceShuriken.isPlaying) {
            // The direction closes a fraction deltaTime*4 of the gap each frame, about 6.7% at 60
            // fps, so the beam lags behind quick turns.
            iceCannonForward = Vector3.Lerp(iceCannonForward, powerUpOwner.transform.forward, Time.deltaTime * 4);
            // This only draws a debug outline; the hit test is the BoxCast below.
            Extensions.DrawBox(transform.position + iceCannonForward * iceRange, new Vector3(2, 2, iceRange), powerUpOwner.transform.rotation, Color.red);
            // Only the first hit is frozen each frame; a thin slice of the drawn box is swept from
            // the thrower over its length, and the owner's own vehicle is excluded.
            if (Physics.BoxCast(transform.position, new Vector3(2, 2, 0.1f), iceCannonForward, out RaycastHit hit, powerUpOwner.transform.rotation, iceRange * 2)) {
                Vehicle targetedVehicle = hit.collider.gameObject.GetComponent<Vehicle>();
                if (targetedVehicle && ((targetedVehicle != powerUpOwner))) {
                    // The hit vehicle is mapped back to its driver by transform, and a vehicle
                    // with no listed driver is ignored. The freeze is requested again on every
                    // frame the target stays in the cast.
                    Driver target = Game.i.Players.Find((o) => o.vehicleTransform == targetedVehicle.transform);
                    if (target != null) {
                        target.FreezeVehicleInIceBlock(iceBlockTime);
                    }
                }
            }
        }
    }

    IEnumerator UseIceThrower() {
        // The cast starts from this object's facing, and Update then eases it from there.
        iceCannonForward = transform.forward;
        
        AudioSource sound = SoundPlayer.PlaySoundAttached("bgs_powerup_ice_ambient", transform, SoundPlayer.EChannelType.BGS, 1, false, true);
        
        iceShuriken.Play();

        yield return new WaitForSeconds(iceTime);

        // Stopping the particles also ends the casting in Update.
        iceShuriken.Stop();

        SoundPlayer.StopSound(sound, true);
    }
}
