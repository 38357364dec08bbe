/*
 * Lists network lobbies as UI rows cloned from a template, kept in step with
 * Game.network.GetLobbies() every frame and keyed by lobby id. The browser removes itself when the
 * player is not logged in.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Linq;

public class NetworkBrowser : MonoBehaviour
{
    public GameObject exampleRow;
    public Button refreshButton;

    private Dictionary<uint, NetworkBrowserRow> lobbies = new Dictionary<uint, NetworkBrowserRow>();

    private void Start()
    {
        if (!Game.network.isLoggedIn)
        {
            Destroy(gameObject);
            return;
        }
        refreshButton.onClick.AddListener(() =>
        {
            Game.network.RefreshGames();
        });
    }

    private void Update()
    {
        var lobbyList = Game.network.GetLobbies();
        // Instantiate if not found
        List<uint> lobbyIds = new List<uint>(lobbies.Keys);
        foreach (var lobby in lobbyList)
        {
            if (!lobbies.ContainsKey(lobby.id))
            {
                var go = Instantiate(exampleRow, transform);
                go.SetActive(true);
                lobbies[lobby.id] = go.GetComponent<NetworkBrowserRow>();
            }
            var row = lobbies[lobby.id];
            lobbyIds.RemoveAll(o => o == lobby.id);
            // Titles longer than 16 characters are cut to their first 16.
            row.title.text = lobby.title.Length > 16 ? lobby.title.Substring(0, 16) : lobby.title;
            row.players.text = lobby.players.ToString();
            row.address.text = string.Join(".", lobby.address.Select(o=>o.ToString()));
        }

        foreach (uint id in lobbyIds)
        {
            Destroy(lobbies[id].gameObject);
            lobbies.Remove(id);
        }
    }
}
