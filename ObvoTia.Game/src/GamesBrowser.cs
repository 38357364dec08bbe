/*
 * Lists the game lobbies known to the network layer in a fixed pool of row elements and connects
 * to the one the player selects. Awake clones the template row maxNumberOfLobbies times. Each
 * refresh, whether on enable or from the refresh button, copies the network's lobby list, decodes
 * each lobby's extra data, drops lobbies whose mods do not match, fills free rows, and records
 * which row shows which lobby in assignations. Selection reads back through that map, and Update
 * grows or shrinks the panel and keeps a gamepad selection.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Broadcast.Shared;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class GamesBrowser : MonoBehaviour
{
    /// <summary>
    /// Mirrors the shared connect prompt's flag, so this panel switches between its list and its
    /// connecting graphic while any connect is running.
    /// </summary>
    private bool isConnecting => DirectConnectPrompt.isConnecting;

    public FrontEnd frontEnd;

    public Button refreshButton;
    public FrontEndLobbyElement lobbyExample;
    public Button backButton;
    public TMPro.TextMeshProUGUI connectingText;
    public GameObject connectingGraphic;
    public GameObject containerGraphic;

    public Sprite okJoinButton;
    public Sprite noJoinButton;

    /// <summary>
    /// Size of the row pool, which is fixed in Awake; changing this value later adds no rows.
    /// </summary>
    public int maxNumberOfLobbies = 6;

    private List<FrontEndLobbyElement> lobbiesList = new List<FrontEndLobbyElement>();
    private List<Broadcast.Shared.Lobby> broadLobbies = new List<Broadcast.Shared.Lobby>();
    /// <summary>
    /// Maps each filled row to the lobby it shows. It is cleared and rebuilt on every display
    /// update, so a row missing from it has no lobby.
    /// </summary>
    private Dictionary<FrontEndLobbyElement, Broadcast.Shared.Lobby> assignations = new Dictionary<FrontEndLobbyElement, Broadcast.Shared.Lobby>();

    /// <summary>
    /// Panel scale from 0 to 1, stepped each frame toward 0 while closing and toward 1 otherwise.
    /// </summary>
    private float sizeDelta;
    private bool isBeingDisabled;

    private BinaryFormatter bf;

    private RectTransform rt;

    void Awake()
    {
        // The binder is given the additional-info type, which UpdateLobbiesDisplay casts each
        // lobby's deserialized raw data to.
        bf = new BinaryFormatter { Binder = new Networking.Controllers.ControllerInfoBinder(typeof(MonoNetwork.BroadcastLobbyAdditionalInfo)) };
        rt = GetComponent<RectTransform>();

        refreshButton.onClick.AddListener(() =>
        {
            Game.network.RefreshGames();
            UpdateLobbiesDisplay();
            // EnableButtonAfter turns the button back on after one second, so refreshes from this
            // button are at least a second apart.
            refreshButton.interactable = false;
            StartCoroutine(EnableButtonAfter());
            SoundPlayer.Play("sfx_ui_heavy_confirm", SoundPlayer.EChannelType.SFX);
        });

        backButton.onClick.AddListener(() =>
        {
            if (frontEnd.isParalyzed)
            {
                return;
            }
            SoundPlayer.Play("sfx_ui_previous", SoundPlayer.EChannelType.SFX);
            Game.network.DisconnectExisting(true);
            // Makes Update shrink the panel while the transition plays; the panel is deactivated
            // only when the transition calls back.
            isBeingDisabled = true;
            StartCoroutine(frontEnd.AnimateTransition(FrontEnd.EState.RACE, () =>
            {
                gameObject.SetActive(false);
            }));
        });

        for (int i = 0; i < maxNumberOfLobbies; i++)
        {
            // Clones are parented beside the template, so the template itself is never filled or
            // tracked in lobbiesList.
            FrontEndLobbyElement lobby = Instantiate(lobbyExample.gameObject, lobbyExample.transform.parent).GetComponent<FrontEndLobbyElement>();
            lobbiesList.Add(lobby);
            lobby.gameObject.SetActive(true);
        }
    }

    public void ConnectToSelected()
    {
        Broadcast.Shared.Lobby lobby = GetSelectedLobby();
        if (lobby == null) return;

        // The address parts are joined with dots into one string. The coroutine runs on Game.i
        // rather than on this panel, so deactivating the panel does not stop it.
        Game.i.StartCoroutine(DirectConnectPrompt.ConnectTo(string.Join(".", lobby.address), connectingGraphic, connectingText, gameObject, frontEnd, lobby.id));
    }

    void OnEnable()
    {
        // Reopening cancels any closing state so the panel grows again, and the list is rebuilt
        // right away.
        isBeingDisabled = false;
        Game.network.RefreshGames();
        UpdateLobbiesDisplay();
    }

    void Update()
    {
        connectingGraphic.SetActive(isConnecting);
        containerGraphic.SetActive(!isConnecting);

        if (isBeingDisabled)
        {
            if (sizeDelta > 0)
            {
                // Steps by FrontEnd.transitionSpeed per second; at a speed of 2, for example, the
                // panel fully opens or closes in about half a second.
                sizeDelta -= Time.deltaTime * FrontEnd.transitionSpeed;
            }
            else
            {
                sizeDelta = 0;
            }
        }
        else
        {
            if (sizeDelta < 1)
            {
                sizeDelta += Time.deltaTime * FrontEnd.transitionSpeed;
            }
            else
            {
                sizeDelta = 1;
            }
        }
        rt.localScale = Vector3.one * sizeDelta;

        EnsureSelection();
    }

    /// <summary>
    /// Returns null if no lobby is selected.
    /// </summary>
    public Broadcast.Shared.Lobby GetSelectedLobby()
    {
        // Takes the first selected row; Select deselects every other row first.
        FrontEndLobbyElement lobby = lobbiesList.Find(o => o.isSelected);

        if (lobby == null)
        {
            return null;
        }

        // A selected row that is disabled or was left unfilled by the last rebuild has no entry,
        // so it counts as no selection.
        if (!assignations.ContainsKey(lobby))
        {
            return null;
        }

        return assignations[lobby];
    }

    public void Select(FrontEndLobbyElement feLobby)
    {
        foreach (FrontEndLobbyElement lobby in lobbiesList)
        {
            lobby.Deselect();
        }

        feLobby.Select();
    }

    private bool IsReadyToJoin()
    {
        Broadcast.Shared.Lobby selectedLobby = GetSelectedLobby();
        return selectedLobby != null;
    }

    void UpdateLobbiesDisplay()
    {
        IReadOnlyList<Broadcast.Shared.Lobby> lobbies = Game.network.GetLobbies();

        broadLobbies = new List<Broadcast.Shared.Lobby>(lobbies);
        // When there are more lobbies than rows, random ones are dropped: with 8 lobbies and 6
        // rows, two are removed. RemoveAll also drops any repeated reference to the same lobby.
        while (broadLobbies.Count > maxNumberOfLobbies)
        {
            Broadcast.Shared.Lobby toRemove = broadLobbies[Random.Range(0, broadLobbies.Count)];
            broadLobbies.RemoveAll(o => toRemove == o);
        }

        assignations.Clear();

        foreach (FrontEndLobbyElement lobbyElement in lobbiesList)
        {
            lobbyElement.Disable();
        }

        // Iterates over a copy because lobbies that fail a check are removed from broadLobbies
        // during the loop.
        foreach (Broadcast.Shared.Lobby broadLobby in broadLobbies.ToArray())
        {
            // A lobby with no raw data cannot be decoded, so it is left out.
            if (broadLobby.rawData.Length < 1)
            {
                broadLobbies.RemoveAll(o => o.id == broadLobby.id);
                LowDebug.LogWarning("Lobby " + broadLobby.title + " is empty (no raw data). This should not happen. Skipping display for this lobby.");
                continue;
            }

            MonoNetwork.BroadcastLobbyAdditionalInfo info;

            try
            {
                using (MemoryStream ms = new MemoryStream(broadLobby.rawData))
                {
                    info = (MonoNetwork.BroadcastLobbyAdditionalInfo)bf.Deserialize(ms);
                }
            }
            catch (System.Exception e)
            {
                broadLobbies.RemoveAll(o => o.id == broadLobby.id);
                LowDebug.LogWarning("Lobby " + broadLobby.title + " has unreadable raw data. Skipping display for this lobby.\n" + e);
                continue;
            }

            // Mods are compared whenever the lobby lists any, or whenever this client cannot join
            // vanilla games; in that second case a null list counts as no mods.
            if (broadLobby.mods != null || !Game.network.CanJoinVanilla)
            {
                bool hasSameMods = Disk.HasSameLoadedModsAsMe(broadLobby.mods ?? new string[0]);
                if (!hasSameMods)
                {
                    LowDebug.LogWarning("Lobby " + broadLobby.title + " has a different mod list (" + string.Join("\n", broadLobby.mods ?? new string[0]) + ") than ours (" + string.Join("\n", Disk.GetLoadedTransformativeMods()) + "). Skipping display for this lobby.");

                    broadLobbies.RemoveAll(o => o.id == broadLobby.id);
                    continue;
                }
            }

            // Each kept lobby takes the first row that is still disabled. At most
            // maxNumberOfLobbies lobbies reach this point and every row was disabled above, so a
            // free row remains.
            FrontEndLobbyElement unusedLobbyElement = lobbiesList.Find(o => o.IsDisabled());
            unusedLobbyElement.Enable();
            unusedLobbyElement.Set(broadLobby.map, (int)broadLobby.players, info);
            assignations[unusedLobbyElement] = broadLobby;
        }

        // Links the shown rows top to bottom with explicit navigation, so up and down move through
        // the list in display order.
        List<FrontEndLobbyElement> activeLobbies = lobbiesList.FindAll(o => !o.IsDisabled());
        for (int i = 0; i < activeLobbies.Count; i++)
        {
            Navigation nav = new Navigation()
            {
                mode = Navigation.Mode.Explicit,
            };

            if (i < activeLobbies.Count - 1)
            {
                nav.selectOnDown = activeLobbies[i + 1].selectButton;
            }

            if (i > 0)
            {
                nav.selectOnUp = activeLobbies[i - 1].selectButton;
            }

            activeLobbies[i].selectButton.navigation = nav;
        }

        // Back and refresh both lead up to the last row. With two or more rows, the last row's
        // down leads to refresh, and its up is set again to the row above it.
        if (activeLobbies.Count > 0)
        {
            backButton.navigation = new Navigation()
            {
                mode = Navigation.Mode.Explicit,
                selectOnRight = refreshButton,
                selectOnUp = activeLobbies.Last().selectButton
            };
            refreshButton.navigation = new Navigation()
            {
                mode = Navigation.Mode.Explicit,
                selectOnLeft = backButton,
                selectOnUp = activeLobbies.FindLast(o => o).selectButton
            };

            if (activeLobbies.Count > 1)
            {
                activeLobbies.FindLast(o => o).selectButton.navigation = new Navigation()
                {
                    mode = Navigation.Mode.Explicit,
                    selectOnUp = activeLobbies.Where((o, index) => index < activeLobbies.Count - 1).Last().selectButton,
                    selectOnDown = refreshButton,
                };
            }
        }
    }

    System.Collections.IEnumerator EnableButtonAfter()
    {
        yield return new WaitForSeconds(1f);
        refreshButton.interactable = true;
    }

    void EnsureSelection()
    {
        // Without a gamepad, no selection is forced.
        if (!Game.i.hasAtLeastOneGamepad)
        {
            return;
        }

        // When nothing is focused, focus goes to the first filled row, or to the refresh button if
        // the list is empty.
        if (EventSystem.current.currentSelectedGameObject == null)
        {
            if (lobbiesList.Exists(o => !o.IsDisabled()))
            {
                FrontEndLobbyElement okLobby = lobbiesList.Find(o => !o.IsDisabled());
                if (okLobby != null)
                {
                    EventSystem.current.SetSelectedGameObject(okLobby.selectButton.gameObject);
                }
            }
            else
            {
                EventSystem.current.SetSelectedGameObject(refreshButton.gameObject);
            }
        }
    }
}
