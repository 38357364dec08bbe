/*
 * A list row whose join button joins the lobby at the address its label shows.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class NetworkBrowserRow : MonoBehaviour
{
    public TextMeshProUGUI title;
    public TextMeshProUGUI address;
    public TextMeshProUGUI players;
    public Button joinButton;

    void Start()
    {
        // The label is read on each click, not at Start, so later address changes apply.
        joinButton.onClick.AddListener(delegate { Game.network.JoinLobby(address.text, null, true); });
    }
}
