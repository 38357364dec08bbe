/*
 * Shows the local player's held power-up as a spinning 3D model beside a tinted image, and scales
 * the HUD to zero when nothing is held or the game is not running.
 */
using UnityEngine;
using UnityEngine.UI;

public class PowerUpHUD : MonoBehaviour {
    public float rotationSpeed = 30.0f;
    public Transform subjectParent;
    public RectTransform rt;
    public Image image;

    private Driver driver;
    private Renderer renderer;

    void Update() {
        Driver driver = Game.i.localPlayer;
        // Convert.ToInt32 of the bool gives a scale of 1 or 0.
        rt.localScale = Vector3.one * System.Convert.ToInt32(Game.i.isInGame && driver.hasPickup);
        if (driver?.hasPickup ?? false) {
            Library.PowerUpInfo info = Game.i.library.powerUpInfos.Find(o => o.type == driver.heldPowerUp.Value);
            if (subjectParent.childCount < 1) {
                renderer = Instantiate(info.mesh, subjectParent).GetComponent<MeshRenderer>();
                renderer.transform.localPosition = Vector3.zero;
                renderer.material = Instantiate(Game.i.library.pickablePowerUpMaterial);
                renderer.material.color = info.color;
            } else if (renderer.material.color != info.color) { // If you happen to get 2 different power ups
                // Destroy takes effect at the end of the frame, so the method returns here. On the
                // next frame no child is found and the new model is built.
                Destroy(subjectParent.GetChild(0).gameObject);
                return;
            }

            image.color = info.color;
            subjectParent.GetChild(0).Rotate(Vector3.up * rotationSpeed * Time.deltaTime);
        } else {
            if (subjectParent.childCount > 0)
                Destroy(subjectParent.GetChild(0).gameObject);
        }
    }
}
