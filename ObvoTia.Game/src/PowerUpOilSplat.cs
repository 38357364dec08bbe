/*
 * Marks vehicles that enter its trigger as oiled by raising their oiledMaluses counter for oilTime
 * seconds and lowering it again afterwards. Start plays a sound and launches DestroyAfter, which
 * also ends the owner's grace period once gracePeriod seconds pass. Until then the owner is not
 * oiled by its own splat. When the lifespan runs out, either DestroyAfter or the last running Oil
 * coroutine destroys the object.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PowerUpOilSplat : MonoBehaviour
{
    public float lifespan = 20;
    public float gracePeriod = 2;
    public float oilTime = 4;
    public Vehicle owner;
    private List<Vehicle> oiledVehicles = new List<Vehicle>();
    private bool isGraced = true;
    private bool destroyAsap;

    void Start()
    {
        SoundPlayer.PlayAtPosition("sfx_powerup_oilsplat", transform.position);
        StartCoroutine(DestroyAfter(lifespan));
    }

    void OnTriggerEnter(Collider other)
    {
        Vehicle vehicle = other.GetComponent<Vehicle>();
        // A vehicle already in oiledVehicles is skipped, so staying in or re-entering the patch
        // does not stack a second malus from this splat.
        if (vehicle && !oiledVehicles.Contains(vehicle))
        {
            if (vehicle != owner || !isGraced)
            {
                StartCoroutine(Oil(vehicle));
            }
        }
    }

    IEnumerator DestroyAfter(float seconds)
    {
        float time = 0;
        while (time < seconds)
        {
            time += Time.deltaTime;
            if (time > gracePeriod)
            {
                isGraced = false;
            }
            yield return new WaitForEndOfFrame();
        }
        
        // Destroying the object would stop any running Oil coroutine before its decrement, so
        // while vehicles are still oiled, destruction is handed to Oil through destroyAsap.
        if (oiledVehicles.Count <= 0)
        {
            
            Destroy(gameObject);
        }
        else
        {
            destroyAsap = true;
        }

        yield return null;
    }

    IEnumerator Oil(Vehicle vehicle)
    {
        oiledVehicles.Add(vehicle);
        vehicle.oiledMaluses++;
        LowDebug.Log("Oiling vehicle " + vehicle.name + "! Oiled maluses: " + vehicle.oiledMaluses);
        yield return new WaitForSeconds(oilTime);
        
        // The counter is shared with any other source of oil, so only this splat's own unit is
        // removed; the null check covers a vehicle destroyed during the wait.
        if (vehicle != null && vehicle.oiledMaluses > 0)
        {
            vehicle.oiledMaluses--;
        }

        oiledVehicles.Remove(vehicle);

        if (vehicle != null)
        {
            LowDebug.Log("De-oiling vehicle " + vehicle.name + "! Oiled maluses: " + vehicle.oiledMaluses);
        }
        else
        {
            LowDebug.Log("De-oiling a null vehicle, because it was probably destroyed in the meantime.");
        }

        if (destroyAsap && oiledVehicles.Count <= 0)
        {
            Destroy(gameObject);
        }
    }
}
