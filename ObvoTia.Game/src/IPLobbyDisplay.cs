using TMPro;
using UnityEngine;

public class IPLobbyDisplay : MonoBehaviour
{
    [SerializeField]
    private Canvas canvas;
	[SerializeField]
	private TextMeshProUGUI text;

    private void OnEnable()
    {
        // The canvas shows only when the lobby is not broadcast.
        canvas.enabled = !Game.network.broadcastCurrentLobby;
        // Joins address bytes with dots, e.g. 192.168.0.1. With no master address it shows
        // 0.0.0.0.
        text.text = string.Join(".", Game.network.IsMaster ? Game.network.GetIP() : Game.network.masterAddress?.GetAddressBytes() ?? new byte[4]);
    }
}
