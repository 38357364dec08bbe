/*
 * Lets the local player choose a car, two colour slots, a horn and a name. Each car is shown in a
 * small 3D scene filmed by a camera that slides sideways between the cars. Start lays the cars out
 * 10 units apart along x, adds copies of the last and first car at slots -1 and Count so the
 * camera can wrap around, and wires the buttons. Update slides the camera toward currentIndex,
 * sizes the stat bars and colour buttons from that car's sheet, and grows the matching car.
 * Choices go straight into the local Driver, which the back button saves before leaving.
 */
using DG.Tweening;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
/// <summary>
/// Order 100 makes Start and Update run after scripts with the default order of 0 in the same
/// frame.
/// </summary>
[DefaultExecutionOrder(100)]
public class CarCustomizer : MonoBehaviour
{
    public Transform miniScene;
    public Image maxSpeedImage;
    public Image accelerationImage;
    public Image weightImage;
    public Image adherenceImage;
    public TextMeshProUGUI carNameText;
    public Button nextCarButton;
    public Button previousCarButton;
    public Button[] publicColorSet1;
    public Button[] publicColorSet2;
    public TMP_InputField nameInput;
    public Button confirmButton;
    public Camera miniCamera;
    /// <summary>
    /// Distance between car slots along x. Slot i sits at i * spacing and the camera's target x is
    /// currentIndex * spacing, so both positions depend on this one value.
    /// </summary>
    float spacingBetweenCars = 10f;
    public Button backButton;
    public FrontEnd frontEnd;
    public Button hornButton;
    public GameObject gaugeHornIndicatorExample;
    public TextMeshProUGUI pseudonymNotice;

    /// <summary>
    /// Width a stat bar reaches when the stat equals its maximum below. Bars scale linearly with
    /// the stat, so a car past the maximum gets a wider bar.
    /// </summary>
    public float fullStatWidth = 120f;
    /// <summary>
    /// Keyed by slot rather than by list position. Keys 0..Count-1 hold one car per sheet, -1 holds
    /// a copy of the last car and Count a copy of the first; the copies are used for the
    /// wrap-around slide.
    /// </summary>
    public Dictionary<int, Vehicle> miniVehicles = new Dictionary<int, Vehicle>();
    public float turnSpeed = 50;
    public float sideSpeed = 20;
    /// <summary>
    /// Divisors for the four stat bars. A maxSpeed of 15 against 30 gives a bar 15 / 30 * 120 = 60
    /// wide. Adherence is measured as maxTurn * turnSpeed against the last value.
    /// </summary>
    public float maxMaxSpeedStat = 30f;
    public float maxAccelerationStart = 2.5f;
    public float maxWeightStat = 5f;
    public float maxAdherenceStat = 50f;
    /// <summary>
    /// True once the camera is within 0.03 units of the current slot's x. Car buttons are ignored,
    /// and Update keeps moving the camera, until then.
    /// </summary>
    private bool canTransition
    {
        get
        {
            return Mathf.Abs(miniCamera.transform.localPosition.x - currentIndex * spacingBetweenCars) < 0.03f;
        }
    }

    #region Don't
    /// <summary>
    /// Slot the camera heads for. It is normally 0..Count-1, but -1 when the player's sheet name
    /// matches no sheet.
    /// </summary>
    int currentIndex;
    /// <summary>
    /// Cleared by OnEnable so Update reloads the player's choices whenever the panel is reopened.
    /// </summary>
    bool isInit;
    Button[][] colorSets;
    Driver player;
    #endregion Don't

    private void Start()
    {
        this.colorSets = new Button[2][];
        this.colorSets[0] = this.publicColorSet1;
        this.colorSets[1] = this.publicColorSet2;
        this.player = Game.i.localPlayer;

        if (miniScene.childCount > 0)
            Destroy(miniScene.GetChild(0).gameObject);
        for (int i = 0; i < Game.i.library.sheets.Count; i++)
        {
            // Each sheet's prefab is placed at x = spacing * i, facing forward at scale 1, and is
            // then made fake.
            miniVehicles[i] = Instantiate(Game.i.library.sheets[i].vehiclePrefab, miniScene)
                .GetComponent<Vehicle>();
            miniVehicles[i].transform.localPosition = Vector3.zero
                + (Vector3.right * spacingBetweenCars * i);
            miniVehicles[i].transform.localScale = Vector3.one;
            miniVehicles[i].transform.localEulerAngles = Vector3.zero;
            miniVehicles[i].MakeFake();
        }

        // The copies are cloned from cars already placed, so they keep those cars' setup. With 5
        // sheets they sit at x = -10 and x = 50.
        miniVehicles[-1] = Instantiate(miniVehicles[Game.i.library.sheets.Count - 1]
            , miniScene).GetComponent<Vehicle>();
        miniVehicles[-1].transform.localPosition = Vector3.zero
            + (Vector3.right * spacingBetweenCars * -1);

        miniVehicles[Game.i.library.sheets.Count] = Instantiate(miniVehicles[0]
            , miniScene).GetComponent<Vehicle>();
        miniVehicles[Game.i.library.sheets.Count].transform.localPosition = Vector3.zero
            + (Vector3.right * spacingBetweenCars * Game.i.library.sheets.Count);

        GameObject hornExample = this.gaugeHornIndicatorExample;
        Transform horns = gaugeHornIndicatorExample.transform.parent;
        // One indicator per horn is cloned beside the template. Update reads them as children
        // 1..hornCount of the shared parent, which assumes the template is child 0.
        for (int i = 0; i < Game.i.library.hornCount; i++)
        {
            Instantiate(hornExample, horns).GetComponent<Image>().gameObject.SetActive(true);


        }

        // Runs before the colour listeners are added. It puts the camera on the player's car and
        // applies the stored colours to every mini car, copies included.
        this.Initialize();

        for (int i = 0; i < colorSets.Length; i++)
        {
            // The loop variables are copied per iteration so each listener keeps its own slot and
            // colour instead of the loops' final values.
            int index = i;
            for (int j = 0; j < colorSets[i].Length; j++)
            {
                byte color = (byte)j;
                colorSets[i][j].image.color = Game.CAR_COLORS[color];
                colorSets[i][j].onClick.AddListener(() =>
                {
                    this.UpdateColor(index, color);
                    SoundPlayer.Play("sfx_car_color_change");
                });
            }
        }
        // This button moves one slot to the right. Past the last car it sets the index to 0 and
        // drops the camera on slot -1, which holds the copy of the last car, so Update then slides
        // right onto the first car. With 5 cars, index 4 becomes 0 and the camera jumps to x =
        // -10.
        previousCarButton.onClick.AddListener(() =>
        {
            if (!this.canTransition)
                return;

            this.currentIndex++;
            if (this.currentIndex >= Game.i.library.sheets.Count)
            {
                this.currentIndex = 0;
                miniCamera.transform.localPosition = new Vector3(-1f * spacingBetweenCars,
                    miniCamera.transform.localPosition.y,
                    miniCamera.transform.localPosition.z);

            }
            SoundPlayer.Play("sfx_car_switch");

            // The sheet name is written to the player at once, so no confirm step is needed for
            // the choice to stick.
            this.player.SetSheetName(this.miniVehicles[this.currentIndex].sheet.name);
        });
        nextCarButton.onClick.AddListener(() =>
        {
            if (!this.canTransition)
                return;

            // At index 0, or -1 where a car name matching no sheet starts, the camera jumps to slot
            // Count (the copy of the first car) and then slides left to the last real car. With 5
            // cars, it jumps to x = 50 and slides to x = 40.
            if (this.currentIndex <= 0)
            {
                this.currentIndex = Game.i.library.sheets.Count - 1;
                miniCamera.transform.localPosition = new Vector3(Game.i.library.sheets.Count * spacingBetweenCars,
                    miniCamera.transform.localPosition.y,
                    miniCamera.transform.localPosition.z);
            }
            else
            {
                this.currentIndex--;
            }

            SoundPlayer.Play("sfx_car_switch");

            this.player.SetSheetName(this.miniVehicles[this.currentIndex].sheet.name);
        });
        nameInput.onValueChanged.AddListener((o) =>
        {
            this.player.playerName = o;
        });
        backButton.onClick.AddListener(() =>
        {
            if (this.frontEnd.isParalyzed)
                return;
            SoundPlayer.Play("sfx_ui_previous");

            // In a party, the car and colours are sent once the lobby transition finishes.
            // Otherwise the screen returns to the race state and hides itself at the end.
            if (Game.party.IsInGroup)
            {
                frontEnd.TransitionToLobby(() =>
                {
                    Game.party.ChangeCar(this.player.id, player.sheetName, this.player.colors);
                });
            }
            else
            {
                frontEnd.StartCoroutine(frontEnd.AnimateTransition(FrontEnd.EState.RACE, () =>
                {
                    this.gameObject.SetActive(false);
                }));
            }
            // Saving happens immediately, before either transition has completed.
            Disk.WriteLocalDriver();
        });
        hornButton.onClick.AddListener(() =>
        {
            // Cycles the horn through 1..hornCount. With 3 horns, horn 3 becomes 4 % 4 = 0, which
            // the clamp lifts back to 1.
            player.horn = (byte)Mathf.Clamp((player.horn + 1) % (Game.i.library.hornCount + 1), 1, Game.i.library.hornCount);
            SoundPlayer.Play("sfx_horn_" + player.horn);
        });
    }

    private void Update()
    {
        if (!this.isInit)
            this.Initialize();

        // Only without a gamepad are the arrow buttons greyed out during a slide.
        if (!Game.i.hasAtLeastOneGamepad)
        {
            this.nextCarButton.interactable = this.canTransition;
            this.previousCarButton.interactable = this.canTransition;
        }
        this.EnsureSelection();

        if (!this.canTransition)
        {
            // Steps sideSpeed units per second toward the target slot. If a step crosses the
            // target the sign flips and the camera snaps onto it. With sideSpeed 20 at 60 fps a
            // step is about 0.33, so from 0.1 short the camera lands 0.23 past the slot and is
            // snapped back.
            float sign = Mathf.Sign((float)this.currentIndex * spacingBetweenCars - this.miniCamera.transform.localPosition.x);
            this.miniCamera.transform.Translate(Vector3.right * Mathf.Min(this.sideSpeed * Time.deltaTime * sign));
            if (Mathf.Sign((float)this.currentIndex * spacingBetweenCars - this.miniCamera.transform.localPosition.x) != sign)
            {
                this.miniCamera.transform.localPosition = new Vector3(this.currentIndex * spacingBetweenCars, this.miniCamera.transform.localPosition.y, this.miniCamera.transform.localPosition.z);
            }
        }

        // At index -1 this reads the vehicle at slot -1, the copy of the last car.
        VehicleSheet sheet = this.miniVehicles[this.currentIndex].sheet;
        //Stats
        this.maxSpeedImage.rectTransform.sizeDelta 
            = new Vector2(fullStatWidth * (sheet.maxSpeed / maxMaxSpeedStat), 30);
        this.accelerationImage.rectTransform.sizeDelta
            = new Vector2(fullStatWidth * (sheet.acceleration / maxAccelerationStart), 30);
        this.weightImage.rectTransform.sizeDelta
            = new Vector2(fullStatWidth * (sheet.weight / maxWeightStat), 30);
        this.adherenceImage.rectTransform.sizeDelta
            = new Vector2(fullStatWidth * (sheet.maxTurn * sheet.turnSpeed / maxAdherenceStat), 30);

        //Name
        this.carNameText.text = sheet.FancyName;

        // Colors
        for (int i = 0; i < colorSets.Length; i++)
        {
            for (int j = 0; j < colorSets[i].Length; j++)
            {
                // A colour slot is usable only if the car has more than i colour slots. Unusable
                // slots shrink to zero and are disabled.
                bool accessible = i < sheet.colors;
                bool chosen = player.colors[i] == (byte)j;
                bool selected = Game.i.hasAtLeastOneGamepad && EventSystem.current.currentSelectedGameObject == this.colorSets[i][j].gameObject;
                float size = accessible ? 1 : 0f;
                // The chosen colour pulses between 0.8 and 1.2 scale. A button selected with the
                // gamepad is drawn at 80 % of its size.
                size = chosen && accessible ? 1f + Mathf.Sin(Time.time * 4f) * 0.2f : size;
                if (selected)
                {
                    size *= 0.8f;
                }
                if (accessible)
                {
                    // Scale eases toward the target by 30 * deltaTime per frame, about half the
                    // gap at 60 fps. Both the image and its parent are scaled when the slot is
                    // usable; when it is not, only the parent is scaled.
                    Vector3 v = Vector3.one * Mathf.Lerp(this.colorSets[i][j].image.rectTransform.localScale.x, size, 30 * Time.deltaTime);
                    this.colorSets[i][j].image.rectTransform.localScale = v;
                    v = Vector3.one * Mathf.Lerp(this.colorSets[i][j].image.rectTransform.parent.localScale.x, size, 30 * Time.deltaTime);
                    this.colorSets[i][j].image.rectTransform.parent.localScale = v;
                    this.colorSets[i][j].interactable = true;
                }
                else
                {
                    Vector3 v = Vector3.one * Mathf.Lerp(this.colorSets[i][j].image.rectTransform.parent.localScale.x, size, 30 * Time.deltaTime);
                    this.colorSets[i][j].image.rectTransform.parent.localScale = v;
                    this.colorSets[i][j].interactable = false;
                }
            }
        }

        foreach (Vehicle vehicle in this.miniVehicles.Values)
        {
            vehicle.transform.Rotate(Vector3.up * turnSpeed * Time.deltaTime);
            // Every car spins. Those whose sheet is the current one grow to full size and the rest
            // shrink to nothing, so only the selected car shows even though all of them stay in
            // the scene.
            vehicle.transform.localScale = Vector3.Lerp(vehicle.transform.localScale, sheet == vehicle.sheet ? Vector3.one : Vector3.zero, 6 * Time.deltaTime);
        }

        for (int i = 0; i < Game.i.library.hornCount; i++)
        {
            // Child 0 is the template, so horn i is child i + 1. Horn numbers are 1-based, hence
            // the comparison with horn - 1.
            Image horn = this.gaugeHornIndicatorExample.transform.parent.GetChild(i + 1).gameObject.GetComponent<Image>();
            if (i == player.horn - 1)
            {
                horn.color = Color.green;
            }
            else
            {
                horn.color = Color.white;
            }
        }

    }
    #region Don't
    void OnEnable()
    {
        this.isInit = false;
        // Logged-in players cannot edit the name; they see the pseudonym notice instead.
        nameInput.interactable = !Game.network.isLoggedIn;
        pseudonymNotice.enabled = Game.network.isLoggedIn;
    }
    void EnsureSelection()
    {
        if (!Game.i.hasAtLeastOneGamepad)
            return;

        // With a gamepad, focus falls back to the back button whenever nothing is selected, so
        // gamepad navigation always has a starting point.
        if (EventSystem.current.currentSelectedGameObject == null)
        {
            EventSystem.current.SetSelectedGameObject(this.backButton.gameObject);
        }
    }
    void Initialize()
    {
        VehicleSheet s = Game.i.library.sheets.Find((o) =>
        {
            return o.name == player.sheetName;
        });
        this.nameInput.text = player.playerName;
        // FindIndex yields -1 when no sheet has the player's sheet name. That puts the camera on
        // the copy of the last car at x = -spacing.
        this.currentIndex = Game.i.library.sheets.FindIndex((o) =>
        {
            return o.name == player.sheetName;
        });
        // The camera is placed exactly on the slot, 3 up and 6 back, so canTransition holds and no
        // slide plays when the panel opens.
        this.miniCamera.transform.localPosition = ((this.currentIndex) * spacingBetweenCars) * Vector3.right
            + (Vector3.up * 3)
            - (Vector3.forward * 6);
        this.isInit = true;

        // player.colors needs at least as many entries as there are colour sets.
        for (int i = 0; i < colorSets.Length; i++)
        {
            UpdateColor(i, player.colors[i]);
        }
    }
    /// <summary>
    /// i is the colour slot and index the colour number. The colour is applied to every mini car,
    /// including both wrap copies, and then stored on the player.
    /// </summary>
    void UpdateColor(int i, byte index)
    {
        foreach (Vehicle vehicle in this.miniVehicles.Values)
        {
            vehicle.SetColor(index, i);
        }
        this.player.colors[i] = index;
    }
    #endregion Don't
}
