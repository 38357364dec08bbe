/*
 * Hooks a host button to start a lobby and a join button to join a typed address.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class NetworkPrompt : MonoBehaviour
{
    public Button hostButton;
    public Button joinButton;
    public TMP_InputField inputField;
    void Start()
    {
        hostButton.onClick.AddListener(delegate {Game.network.HostLobby(); });
        // The field is read when clicked and passed on unchecked, even if empty.
        joinButton.onClick.AddListener(delegate { Game.network.JoinLobby(inputField.text, null, true); });
    }
}
