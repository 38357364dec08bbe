/*
 * A track pickup for one power-up type. Start builds its visual from the library entry for that
 * type and subscribes to the race's preparation event. OnTriggerEnter gives the type to the driver
 * whose vehicle touches the pickup, then hides it for timeBeforeReload seconds. When a race is
 * prepared with any ghost player, the pickup is hidden and its collider disabled. Update keeps it
 * spinning, bobbing and tinted.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PickablePowerUp : MonoBehaviour
{
    public PowerUp.EType type;
    public GameObject visual;
    public float timeBeforeReload = 2;
    public List<MeshRenderer> renderers = new List<MeshRenderer>();
    public Light light;
    public float turnSpeed = 30;

    public bool isTaken;

    private float originalY;
    private Library.PowerUpInfo info;
    private Material powerupMaterial;

    private void Start()
    {
        // Expects the library to hold an entry for this type; Update reads that entry's colour
        // every frame.
        info = Game.i.library.powerUpInfos.Find(o => o.type == type);
        var renderer = Instantiate(info.mesh, visual.transform).GetComponent<MeshRenderer>();
        renderer.transform.localPosition = Vector3.zero;
        renderer.material = Game.i.library.pickablePowerUpMaterial;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderers.Add(renderer);
        
        // One material copy is shared by all renderers. renderers[0] is the first
        // inspector-assigned renderer if there is one, otherwise the mesh just added.
        powerupMaterial = Instantiate(renderers[0].sharedMaterial);
        foreach (var rend in renderers)
        {
            rend.sharedMaterial = powerupMaterial;
        }

        originalY = transform.localPosition.y;

        Game.race.OnRacePreparing += Race_OnRacePreparing;
    }

    private void Race_OnRacePreparing()
    {
        // NONE pickups keep whatever visual and collider state they already have.
        if(type == PowerUp.EType.NONE)
        {
            return;
        }

        // A single ghost among the players disables every pickup for that race.
        var ghostPlayerDetected = Game.i.Players.FindIndex(o => o.IsGhost) >= 0;
        if(ghostPlayerDetected)
        {
            // ghost player cannot take powerups
            visual.SetActive(false);
            GetComponent<SphereCollider>().enabled = false;
        }
        else
        {
            visual.SetActive(true);
            GetComponent<SphereCollider>().enabled = true;
        }
    }

    private void OnDestroy()
    {
        // Frees the material copy made in Start and unsubscribes, so the race event no longer
        // reaches this object.
        Destroy(powerupMaterial);
        Game.race.OnRacePreparing -= Race_OnRacePreparing;
    }

    private void OnTriggerEnter(Collider other)
    {
        var vehicle = other.GetComponent<Vehicle>();
        // if a vehicle bumps into the powerup, it takes it
        if (vehicle && !isTaken)
        {
            SoundPlayer.PlayAtPosition("sfx_powerup_pick", other.transform.position, SoundPlayer.EChannelType.SFX, 1, true);
            isTaken = true;
            // The driver is found by vehicle transform, and any power-up it already held is
            // replaced.
            Game.i.Players.Find(o => o.vehicleTransform == vehicle.transform).heldPowerUp = type;
            StartCoroutine(Reload());
        }
    }

    private void Update()
    {
        visual.transform.Rotate(Vector3.up * Time.deltaTime * turnSpeed);

        if (isTaken)
        {
            visual.SetActive(false);
        }
        // A pickup that Race_OnRacePreparing turned off for a race with a ghost stays hidden.
        else if (GetComponent<SphereCollider>().enabled)
        {
            visual.SetActive(true);
            foreach (var rend in renderers)
            {
                // Reading rend.material makes Unity create a separate per-renderer material
                // instance, distinct from powerupMaterial.
                rend.material.color = info.color;
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
                
            light.color = info.color;
        }
        
        // make it dissociate from the track
        transform.localPosition = new Vector3(transform.localPosition.x, originalY + Mathf.Sin(Time.time), transform.localPosition.z);
    }

    private IEnumerator Reload()
    {
        // Once isTaken is cleared, Update shows the visual again if the collider is enabled.
        yield return new WaitForSeconds(timeBeforeReload);
        isTaken = false;
    }
}
