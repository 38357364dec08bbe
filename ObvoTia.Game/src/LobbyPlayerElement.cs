/*
 * Runs one player slot in the lobby. It shows a driver's name, ready state, network activity and a
 * rotating 3D preview of their car, rendered by the slot's own camera into its own render texture.
 * Lobby assigns or clears drivers through Empty, Fill, UpdateDisplay and VoidDisplay.
 * LobbyPlayerElementButton forwards pointer and navigation events to EnterSelection, ExitSelection
 * and Submit. Per-frame work is skipped while the lobby's isParalyzed is true. For the host,
 * selecting an empty slot previews closing or opening it, and submitting toggles it closed, which
 * lowers the party's maxPlayers.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LobbyPlayerElement : MonoBehaviour
{
    public Lobby lobby;
    public Image baseImage;
    public RawImage carPreview;
    public Camera miniCam;
    public TextMeshProUGUI nameTag;
    public RenderTexture rtExample;
    public Transform miniSceneSubject;
    public Image loadingImage;
    public Image activityIndicator;
    public TextMeshProUGUI positionIndicator;
    /// <summary>
    /// When true and the driver already has a car in the scene, the camera orbits that vehicle
    /// instead of spawning a copy under miniSceneSubject.
    /// </summary>
    public bool useExistingCars = false;
    public Color emptyColor = Color.grey;
    public Color disabledColor = new Color(0.3f, 0f, 0f, 1f);
    public Color normalColor = Color.white;
    public Color youColor = Color.yellow;
    public float rotationSpeed = 10f;
    public string disabledString = "---------";
    public float existingCarCameraDistance = 5f;
    public float existingCarCameraHeight = 3f;
    /// <summary>
    /// Minimum value for the activity indicator's channels, so a silent player shows dim grey
    /// rather than black.
    /// </summary>
    private float greyIndicatorValue = 0.25f;
    private Driver player;
    private bool isEmpty = true;
    /// <summary>
    /// Marks a slot closed by the host. Empty leaves it untouched, so a closed slot stays closed.
    /// </summary>
    private bool isDisabled;
    private RenderTexture rt;
    private bool isInitialized;
    /// <summary>
    /// Lets Update bounce the slot once per horn press instead of every frame the horn is held.
    /// </summary>
    private bool hasHorned = false;

    public void Empty()
    {
        baseImage.color = emptyColor;
        isEmpty = true;
        VoidDisplay();
        hasHorned = false;
    }

    public void Fill()
    {
        isEmpty = false;
        baseImage.color = normalColor;
    }

    public bool IsEmpty()
    {
        return isEmpty;
    }

    /// <summary>
    /// This hides the car preview but leaves the spawned car under miniSceneSubject. The next
    /// UpdateDisplay reuses or replaces it.
    /// </summary>
    public void VoidDisplay()
    {
        player = null;
        nameTag.text = string.Empty;
        nameTag.color = Color.white;
        nameTag.enabled = false;
        loadingImage.enabled = false;

        if (positionIndicator)
        {
            positionIndicator.text = string.Empty;
        }
        carPreview.enabled = false;
    }

    public void UpdateDisplay(Driver player, bool readyState)
    {
        nameTag.enabled = true;
        this.player = player;
        nameTag.text = player.Name;

        LowDebug.Log($"Updating display for {player.Name}!");

        if (player.IsLocal)
        {
            nameTag.color = youColor;
        }
        else
        {
            nameTag.color = normalColor;
        }

        // Placings appear only once the race has finished for everyone. A non-positive position
        // leaves the previous text.
        if (Game.i.isInGame && Game.race.isFinishedForEveryone && positionIndicator)
        {
            int position = Game.race.GetPositionOf(player);
            if (position > 0)
            {
                positionIndicator.text = position + position.GetOrdinalSuffix();
            }

            LowDebug.Log($"We are in game, setting the position text to {position} if it's superior to zero");
        }

        LowDebug.Log($"Does the player have a car? {player.hasCar}. Should I use existing cars? {useExistingCars}");
        if (!useExistingCars || !player.hasCar)
        {
            // A car is spawned when the subject is empty. An existing car is replaced if its sheet
            // name differs, and recoloured either way.
            bool shouldUpdate = miniSceneSubject.childCount == 0;

            LowDebug.Log($"Should I update the miniscene for this player? {miniSceneSubject.childCount} so the answer is {shouldUpdate}!");

            if (miniSceneSubject.childCount > 0)
            {
                Vehicle miniCar = miniSceneSubject.GetChild(0).GetComponent<Vehicle>();
                if (player.sheetName != miniCar.sheet.name)
                {
                    // Destroy takes effect at the end of the frame, so miniCar is still usable for
                    // SetColors below.
                    Destroy(miniSceneSubject.GetChild(0).gameObject);
                    shouldUpdate = true;

                    LowDebug.Log($"Found a vehicle in the miniscene with the wrong sheet, so ShouldUpdate is now {shouldUpdate}");
                }

                miniCar.SetColors(player.colors);
            }

            if (shouldUpdate)
            {
                // The spawned car sits at the subject's origin at unit scale with a 200° yaw. The
                // subject itself spins in FixedUpdate.
                Transform transform = player.SpawnCar().transform;
                transform.parent = miniSceneSubject;
                transform.localPosition = Vector3.zero;
                transform.localScale = Vector3.one;
                transform.localEulerAngles = (Vector3.up * 200f);
            }
        }
        carPreview.enabled = true;
        // The loading icon means the driver is not ready.
        loadingImage.enabled = (!readyState);
    }

    /// <summary>
    /// Called lazily from Update so each slot renders into its own clone of rtExample instead of
    /// sharing it. isInitialized limits this to one clone, which OnDestroy releases.
    /// </summary>
    private void Initialize()
    {
        if (!isInitialized)
        {
            rt = GameObject.Instantiate(rtExample);
            miniCam.targetTexture = rt;
            carPreview.texture = rt;
            isInitialized = true;
        }
    }

    private void OnDestroy()
    {
        Destroy(rt);
    }

    private void Update()
    {
        // Runs before the paralysis check so the texture exists even while the lobby animates.
        Initialize();
        if (lobby.isParalyzed)
        {
            return;
        }

        if (player == null)
        {
            loadingImage.enabled = false;
            activityIndicator.enabled = false;
            return;
        }

        activityIndicator.enabled = !player.IsLocal;
        loadingImage.enabled = !Game.party.GetReadyState(player);
        if (!player.IsLocal)
        {
            // The activity value is mapped onto 0.25 to 1: a=0 gives 0.25, a=0.5 gives 0.625, a=1
            // gives 1. Green always follows it, but red only does for relayed players, so relayed
            // players read yellowish and direct ones green. Blue stays at the floor.
            float a = Game.network.GetLastHeardOf(player);
            activityIndicator.color = new Color(Game.network.IsUsingRelay(player) ? (a * (1 - greyIndicatorValue) + greyIndicatorValue) : greyIndicatorValue, a * (1 - greyIndicatorValue) + greyIndicatorValue, greyIndicatorValue);
        }

        if (player.IsHorning())
        {
            if (!hasHorned)
            {
                hasHorned = true;
                DOTweenHelper.Bounce(baseImage.rectTransform);
            }
        }
        else
        {
            hasHorned = false;
        }
    }

    /// <summary>
    /// Inside FixedUpdate, Time.deltaTime returns the fixed step, so the spin rate does not depend
    /// on frame rate.
    /// </summary>
    private void FixedUpdate()
    {
        if (!lobby.isParalyzed)
        {
            if (player != null)
            {
                if (!useExistingCars || !player.hasCar)
                {
                    miniSceneSubject.Rotate(Vector3.up * rotationSpeed * Time.deltaTime);
                }
                else
                {
                    // The camera orbits the real vehicle in the horizontal plane at
                    // existingCarCameraDistance, raised by existingCarCameraHeight. The angle is
                    // rotationSpeed times the fixed step times Time.time, so it grows steadily
                    // with game time.
                    miniCam.transform.position = player.vehicleTransform.position + (Vector3.right * (Mathf.Sin(rotationSpeed * Time.deltaTime * Time.time) * existingCarCameraDistance)) + (Vector3.forward * (Mathf.Cos(rotationSpeed * Time.deltaTime * Time.time) * existingCarCameraDistance)) + (Vector3.up * existingCarCameraHeight);
                    miniCam.transform.LookAt(player.vehicleTransform);
                }
            }
        }
    }

    public bool IsDisabled()
    {
        return isDisabled;
    }

    /// <summary>
    /// Undoes the host-only preview text set by EnterSelection, restoring the closed marker, blank
    /// text or name colour. Clients see no change.
    /// </summary>
    public void ExitSelection()
    {
        if (lobby.isParalyzed)
        {
            return;
        }

        if (Game.network.IsMaster)
        {
            if (isEmpty)
            {
                nameTag.text = (isDisabled ? disabledString : "");
            }
            else if (player)
            {
                nameTag.color = (isDisabled ? disabledColor : (player.IsLocal ? youColor : normalColor));
            }
            nameTag.enabled = (isDisabled || !isEmpty);
            // Drops the selection on leaving a slot, except for the first slot and except while
            // the EventSystem is mid-selection, where a nested SetSelectedGameObject is refused.
            // EnsureSelection puts the first slot back when a gamepad is present.
            if (UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject == gameObject && lobby.playerElements[0] != this && !UnityEngine.EventSystems.EventSystem.current.alreadySelecting)
            {
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
            }
        }
    }

    /// <summary>
    /// A filled local slot honks. For the host, an empty slot toggles closed or open, and a filled
    /// non-local slot removes that player.
    /// </summary>
    public void Submit()
    {
        if (!isEmpty && player.IsLocal)
        {
            player.MenuHorn();
        }
        else if (Game.network.IsMaster)
        {
            if (isEmpty)
            {
                isDisabled = !isDisabled;
                if (isDisabled)
                {
                    baseImage.color = disabledColor;
                    // Closing a slot lowers the party cap, which the lobby's add-zombie check
                    // reads. Reopening raises it again.
                    Game.party.maxPlayers--;
                    nameTag.text = disabledString;
                    SoundPlayer.Play("sfx_ui_light_confirm", SoundPlayer.EChannelType.SFX);
                }
                else
                {
                    baseImage.color = emptyColor;
                    Game.party.maxPlayers++;
                    nameTag.text = "";
                    SoundPlayer.Play("sfx_ui_heavy_confirm", SoundPlayer.EChannelType.SFX);
                }
            }
            else
            {
                Game.i.DestroyPlayer(player);
            }
        }
    }

    /// <summary>
    /// Host-only preview of what Submit would do: "Open..." on a closed slot, "Close..." on an
    /// empty one, and a filled slot's name tinted disabledColor.
    /// </summary>
    public void EnterSelection()
    {
        if (lobby.isParalyzed)
        {
            return;
        }

        if (Game.network.IsMaster)
        {
            nameTag.enabled = true;
            // Selecting here triggers OnSelect, which calls EnterSelection again. The
            // alreadySelecting check stops that nested call from reselecting.
            if (!UnityEngine.EventSystems.EventSystem.current.alreadySelecting)
            {
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(gameObject);
            }
            if (isDisabled)
            {
                nameTag.text = "Open...";
                nameTag.color = new Color(0f, 0.6f, 0f, 1f);
            }
            else
            {
                if (isEmpty)
                {
                    nameTag.text = "Close...";
                }
                nameTag.color = disabledColor;
            }
        }
    }
}
