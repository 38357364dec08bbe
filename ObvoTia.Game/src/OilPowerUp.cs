/*
 * Oil power-up: it spawns the oil prefab at the vehicle's position, keeping the prefab's own
 * rotation, and records that vehicle as the splat's owner.
 */
using UnityEngine;

public class OilPowerUp : PowerUp {


    public GameObject oilPrefab;

    #region OVERRIDES

    public override EType GetPowerUpType() {
        return EType.OIL;
    }

	public override void OnTrigger(Vehicle vehicle, Driver driver) {
        GameObject oil = Instantiate(oilPrefab, vehicle.transform.position, oilPrefab.transform.rotation);
        oil.GetComponent<PowerUpOilSplat>().owner = vehicle;
	}

	#endregion
}
