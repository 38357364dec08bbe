/*
 * Draws a name marker above each player's car and reuses marker objects through a pool instead of
 * destroying them. When a race starts preparing, the canvas is shown and every marker goes back to
 * the pool. Update then refreshes the markers each frame until the game is left, when the canvas
 * is hidden. Pooled markers stay in the hierarchy and are only faded to zero alpha.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using ObvoTia.Shared;
using YamlDotNet.Serialization;
using UnityEngine.UI;
using TMPro;

public class PlayerMarkers : MonoBehaviour
{
    public GameObject originalMarker;
    public Canvas canvas;

    private Dictionary<Driver, PlayerMarker> markers = new();
    private Queue<PlayerMarker> pooledMarkers = new();

    private void Start()
    {
        Game.race.OnRacePreparing += Race_OnRacePreparing;
    }

    private void OnDestroy()
    {
        Game.race.OnRacePreparing -= Race_OnRacePreparing;
    }

    private void Race_OnRacePreparing()
    {
        canvas.enabled = true;
        foreach (PlayerMarker marker in markers.Values)
        {
            KillMarker(marker);
        }
        markers.Clear();
    }

    private void UpdateMarkers()
    {
        // dispose old markers
        foreach (Driver driver in markers.Keys.Where(o => !Game.i.Players.Contains(o)).ToList())
        {
            KillMarker(markers[driver]);
            markers.Remove(driver);
        }

        foreach (Driver driver in Game.i.Players)
        {
            // Players without a car are skipped, and any marker they already had is left as it
            // was.
            if (driver.hasCar == false) continue;

            if (!markers.TryGetValue(driver, out PlayerMarker marker))
            {
                marker = GetMarker();
            }

            // update ui
            marker.text.text = driver.playerName;
            // The name and backgrounds are fully opaque while the driver is horning and at 30%
            // otherwise. The first car color picks the tint, or index 0 when the driver has no
            // colors.
            marker.text.color = new Color(1, 1, 1, driver.IsHorning() ? 1f : 0.3f);
            byte mainColor = driver.GetColorCount() > 0 ? driver.colors[0] : (byte)0;

            foreach (var background in marker.backgrounds)
            {
                background.color = Game.CAR_COLORS[mainColor];
                background.color = new Color(background.color.r, background.color.g, background.color.b, driver.IsHorning() ? 1f : 0.3f);
            }
            // The marker sits 70 screen pixels above the car's projected position.
            marker.GetComponent<RectTransform>().position = Camera.main.WorldToScreenPoint(driver.vehicleTransform.position) + Vector3.up * 70f;

            markers[driver] = marker;
        }
    }

    private PlayerMarker GetMarker()
    {
        if (pooledMarkers.Count > 0)
        {
            PlayerMarker pooledMarker = pooledMarkers.Dequeue();
            pooledMarker.group.alpha = 1.0f;
            return pooledMarker;
        }

        PlayerMarker marker = Instantiate(originalMarker, transform).GetComponent<PlayerMarker>();
        marker.group.alpha = 1.0f;
        return marker;
    }

    private void KillMarker(PlayerMarker marker)
    {
        pooledMarkers.Enqueue(marker);
        marker.group.alpha = 0f;
    }

    private void Update()
    {
        if (canvas.enabled == true)
        {
            if (Game.i.isInGame == false)
            {
                canvas.enabled = false;
                return;
            }

            UpdateMarkers();
        }
    }
}
