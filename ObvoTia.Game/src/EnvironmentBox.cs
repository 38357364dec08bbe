/*
 * Keeps one environment's scene root at the world origin while its light setting and environment
 * match TrackMaster's, and otherwise parks it at a distant storage spot. While it is active, it
 * also sets its own tinted copy of the skybox.
 */
using ObvoTia.Shared;
using UnityEngine;

public class EnvironmentBox : MonoBehaviour
{
    [SerializeField] private TrackInfo.ELightSettingType lightSetting;
    [SerializeField] private TrackInfo.EEnvironmentType environment;
    [SerializeField] private Color skyTopColor = Color.white;
    [SerializeField] private Color skyBottomColor = Color.white;

    public const int ENVIRONMENTS_OFFSET = 1000;
    
    private Material skyInstance;

    void LateUpdate()
    {
        if (lightSetting == TrackMaster.lightSetting && environment == TrackMaster.environment)
        {
            transform.position = Vector3.zero;
            RenderSettings.skybox = skyInstance;
        }
        else
        {
            transform.position = GetEnvironmentStoragePosition();
        }
    }

    void Start()
    {
        // The skybox is copied so the colour changes stay off the shared material; OnDestroy frees
        // the copy.
        skyInstance = Instantiate(RenderSettings.skybox);
        skyInstance.SetColor("_SkyColor1", skyTopColor);
        skyInstance.SetColor("_SkyColor2", skyBottomColor);
    }

    private void OnDestroy()
    {
        if (skyInstance != null)
        {
            Destroy(skyInstance);
        }
    }
    
    private Vector3 GetEnvironmentStoragePosition()
    {
        // Each light/environment pair gets a distinct spot; for example, enum values 1 and 2 give
        // (2000, 0, 3000). The +1 keeps value 0 away from the origin.
        return new Vector3((int)lightSetting + 1, 0, (int)environment + 1) * ENVIRONMENTS_OFFSET;
    }
}
