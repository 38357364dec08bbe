/*
 * Runs one hover car's physics, looks and sound in Unity. Each physics step, FixedUpdate casts
 * rays from the hover points to decide whether the car is grounded. It then turns player or
 * scripted input into two smoothed accumulators, one forward and one turn, and writes them
 * straight into the Rigidbody's velocity and angular velocity. After that it adds hover forces,
 * friction and tilt correction. The counters for freezes, paralysis, wind volumes and oil are
 * raised and lowered by paired calls, and a count above zero turns the effect on. A car left
 * tipped over is eased back upright by the Return coroutine. Colour bytes index Game.CAR_COLORS
 * and are written into the "_ColorN" shader properties of every renderer.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class Vehicle : MonoBehaviour
{
    /// <summary>
    /// Visual wheels. Each physics step, FixedUpdate moves each one up or down toward the ground
    /// found by a short ray, or back to the rest height that Start recorded.
    /// </summary>
    public Transform[] tires;
    /// <summary>
    /// Steered wheels. Their yaw is set to the original angle plus maxTireDegAmplitude times
    /// turnAccumulator, so a full turn of 1 adds 35 degrees.
    /// </summary>
    public Transform[] directionalTires;
    /// <summary>
    /// Ray origins for ground checks. Every point must hit for isGrounded to hold, and more than
    /// two must hit for canPropel.
    /// </summary>
    public Transform[] hoverPoints;
    /// <summary>
    /// Smoke emitter. While grounded its rate is currentSpeed * 0.4, so a speed of 20 gives 8
    /// particles per second.
    /// </summary>
    public ParticleSystem shuriken;
    public TrailRenderer[] trails;
    public Renderer[] renderers;
    public GameObject visuals;
    public LayerMask groundLayerMask;
    public GameObject powerUpVisuals;

    public BoxCollider biggestCollider;

    [SerializeField] private Light[] headLights;
    /// <summary>
    /// FixedUpdate switches this component's gravity off while the car is inside a wind volume.
    /// </summary>
    [SerializeField] private Gravity gravity;

    /// <summary>
    /// The engine, squeal and general sources all fade linearly between these two distances.
    /// </summary>
    [SerializeField] private float minimum3DSoundDistance = 4f;
    [SerializeField] private float maximum3DSoundDistance = 10f;

    /// <summary>
    /// When set, Awake calls DisableSound, and Start and Update then stop the looped sources.
    /// </summary>
    public bool disableSoundOnStart;

    public bool disableStabilization;

    /// <summary>
    /// The list allows the same type more than once, and DisablePowerUp removes only one entry.
    /// </summary>
    private List<PowerUp.EType> activePowerUps = new List<PowerUp.EType>();

    /// <summary>
    /// Roll correction reached at a full 20-degree tilt. Inside a wind volume it is replaced by 80.
    /// </summary>
    public float torkCompensationForce = 30.0f;
    /// <summary>
    /// Pitch correction, applied only while airborne and reached in full at 50 degrees.
    /// </summary>
    public float brStabilizationForce = 30.0f;
    /// <summary>
    /// Used as a rate times CONST_DELTA: 4 * 0.02 = 0.08, so 8% of the roll or pitch spin is
    /// removed each grounded step.
    /// </summary>
    public float rollWobbleDrag = 4.0f;
    public float pitchWobbleDrag = 4.0f;
    /// <summary>
    /// Used only to pull downward vertical speed toward zero. Upward speed is left as it is.
    /// </summary>
    public float verticalAirDrag = 1;
    /// <summary>
    /// Added above the ray hit point so that the wheel centre sits half a wheel above the ground.
    /// </summary>
    public float tireHalfSize = 0.25f;
    public float headlightsIntensity = 8;

    /// <summary>
    /// Used in place of palette colours for demo-circular drivers, both in Start and for hit
    /// effects.
    /// </summary>
    public Color demoCircularColor1 = Color.black, demoCircularColor2 = Color.black;

    public Rigidbody Body => body;

    /// <summary>
    /// Start reads the driver to pick the ghost material and the demo colours, so it must be set
    /// before Start runs.
    /// </summary>
    public Driver externalDriver { set { driver = value; } }

    /// <summary>
    /// Both maps are filled in Start. FixedUpdate indexes them directly, so a wheel added to the
    /// arrays later has no entry.
    /// </summary>
    private Dictionary<Transform, float> directionalTiresOriginalRotation = new Dictionary<Transform, float>();
    private Dictionary<Transform, float> tiresOriginalVerticalPosition = new Dictionary<Transform, float>();

    private float maxTireDegAmplitude = 35f;

    /// <summary>
    /// Each byte indexes Game.CAR_COLORS, and entry i feeds the shader property "_Color{i+1}".
    /// </summary>
    private byte[] colors = new byte[2];

    private AudioSource engineSource, squealSource, generalSFXSource;

    private bool isGrounded, canPropel, isSoundDisabled = false;

    /// <summary>
    /// Minimum number of seconds between two collision sounds and effects. The same cooldown covers
    /// hits on cars and on walls.
    /// </summary>
    private float collisionFeedbackCooldown = 0.75f, lastCollision = 0f;

    /// <summary>
    /// Layer the car is moved to while Return repositions it.
    /// </summary>
    private readonly string replacementLayer = "NoCollide";
    private readonly float maxTiresDistance = 0.2f;
    /// <summary>
    /// 2 * 0.02 = 0.04, so each step closes 4% of the gap between the current top speed and its
    /// target.
    /// </summary>
    private readonly float boostEffectChangeSpeed = 2f;
    /// <summary>
    /// 20 * 0.02 = 0.4, so each grounded step removes 40% of the sideways speed.
    /// </summary>
    private readonly float sideFriction = 20f;
    /// <summary>
    /// Upper limit on the 1/speed boost used when the throttle is reversed. It keeps that boost
    /// finite near a standstill.
    /// </summary>
    private readonly float forwardInversionMultiplier = 5f;
    /// <summary>
    /// Tilt angles, in degrees, at which the roll and pitch corrections reach full strength.
    /// </summary>
    private readonly int maxTorqueCompensationDeg = 20;
    private readonly int maxPitchCompensationDeg = 50;
    /// <summary>
    /// 20 * 0.02 = 0.4, so each step moves a wheel 40% of the way to its target height.
    /// </summary>
    private readonly float tireLerp = 20f;

    private Rigidbody body;

    /// <summary>
    /// forwardAccumulator is the fraction of the top speed being asked for. turnAccumulator runs
    /// from -1 to 1. returnTime is how long Return repositions the car, and timeBeforeReturn is how
    /// long it waits before righting a flipped car.
    /// </summary>
    private float forwardAccumulator, turnAccumulator, currentSpeed, localSpin, returnTime = 1f, timeBeforeReturn = 2f;
    private int freezes = 0, paralyzises = 0, windVolumeEntries = 0;
    [HideInInspector]
    public float powerUpAccelerationBonuses = 0;
    [HideInInspector]
    public float powerUpMaxSpeedBonuses = 0;
    [HideInInspector]
    public int oiledMaluses = 0;

    private float originalVisualsAngle = 0f;

    public VehicleSheet sheet;

    /// <summary>
    /// Starts at sheet.maxSpeed in Start, then eases toward sheet.maxSpeed plus
    /// powerUpMaxSpeedBonuses.
    /// </summary>
    private float currentMaximumSpeed;

    private Driver driver;

    /// <summary>
    /// A fixed step of 0.02 scales every rate, whatever Time.fixedDeltaTime is. At a horizontal
    /// speed of CONST_TURN, steering takes full effect.
    /// </summary>
    private const float CONST_DELTA = 0.02f, CONST_TURN = 25f;

    private bool isOiled => oiledMaluses > 0;
    private bool isReturning;
    private string defaultLayer => driver && driver.IsGhost ? "Ghost" : "Car";

    private float turnResetSpeed => sheet.turnFriction / 2;

    private bool isFrozen => freezes > 0;
    private bool isInWindVolume => windVolumeEntries > 0;
    /// <summary>
    /// The car also counts as paralyzed during the race countdown, so no input is read before the
    /// start.
    /// </summary>
    private bool isParalyzed => paralyzises > 0 || (Game.i.isInGame && Game.race.raceStep == Race.ERaceStep.COUNTDOWN);
    private bool shouldUpdateHeadlights;

    /// <summary>
    /// Yaw, in degrees, added to the body model while turning. For example, a turnFriction of 4
    /// gives (1 - 0.4) * 60 = 36, and a turnFriction of 10 or more gives 0.
    /// </summary>
    private float driftImpression => Mathf.Clamp01(1 - (sheet.turnFriction / 10)) * 60;

    /// <summary>
    /// Each car gets its own copies of these materials, so writing colours to sharedMaterial
    /// affects only this car.
    /// </summary>
    private Material carMaterial, replacementMaterial;

    private void Awake()
    {
        body = GetComponent<Rigidbody>();
        originalVisualsAngle = visuals.transform.localEulerAngles.y;
        // Both materials are copied here, so the colour and headlight writes made later touch only
        // this car's instances.
        replacementMaterial = Instantiate(Game.i.library.ghostVehicleMaterial);
        carMaterial = Instantiate(Game.i.library.colorableVehicleMaterial);
        SetCarMaterialOnRenderers();

        if (disableSoundOnStart)
            DisableSound();
    }

    /// <summary>
    /// Puts the car's own material back on every renderer. Return calls this once repositioning
    /// ends.
    /// </summary>
    public void SetCarMaterialOnRenderers()
    {
        foreach (Renderer r in renderers)
            r.sharedMaterial = carMaterial;
    }

    /// <summary>
    /// Switches to the ghost-look material and copies the current palette onto it, so a car being
    /// returned keeps its colours.
    /// </summary>
    private void SetReplacementMaterialOnRenderers()
    {
        foreach (Renderer r in renderers)
        {
            r.sharedMaterial = replacementMaterial;
            for (int i = 0; i < colors.Length; i++)
                r.sharedMaterial.SetColor("_Color" + (i + 1), Game.CAR_COLORS[colors[i]]);
        }
    }

    /// <summary>
    /// Destroys the material copy this car owns and stops the looped sources attached to it.
    /// </summary>
    private void OnDestroy()
    {
        Destroy(carMaterial);
        if (engineSource)
            SoundPlayer.StopSound(engineSource);
        if (squealSource)
            SoundPlayer.StopSound(squealSource);
    }

    private void Start()
    {
        // A ghost driver's car swaps its colourable copy for a fresh ghost material. Because that
        // copy becomes carMaterial, SetCarMaterialOnRenderers keeps the ghost look afterwards.
        if (driver?.IsGhost ?? false)
        {
            Destroy(carMaterial);
            carMaterial = Instantiate(Game.i.library.ghostVehicleMaterial);
            foreach (Renderer r in renderers)
                r.sharedMaterial = carMaterial;
            ApplyColors();
        }

        try
        {
            // Sources are made only once the sound bank has finished loading and sound is on
            // globally. Otherwise Update makes them later.
            if (SoundPlayer.LoadingProgression >= 1 && !Game.i.disableSound)
            {
                // The squeal starts silent, and FixedUpdate raises its volume only while drifting.
                squealSource = SoundPlayer.PlaySoundAttached("bgs_tire_squeal", transform, SoundPlayer.EChannelType.SFX, 0);
                engineSource = SoundPlayer.PlaySoundAttached("bgs_engine_" + (sheet.engine.ToString()).ToLower(), transform, SoundPlayer.EChannelType.SFX, driver?.IsLocal ?? false ? 0.3f : 0.3f);
                // A local driver hears its own car partly in 2D with a blend of 0.7. Other cars
                // are fully 3D.
                squealSource.spatialBlend = driver?.IsLocal ?? false ? 0.7f : 1;
                engineSource.spatialBlend = driver?.IsLocal ?? false ? 0.7f : 1;

                generalSFXSource = gameObject.AddComponent<AudioSource>();
                generalSFXSource.rolloffMode = AudioRolloffMode.Linear;
                generalSFXSource.dopplerLevel = 0;
                // The general source is fully 2D for the local driver, so its horn and hits sound
                // the same wherever the camera is.
                generalSFXSource.spatialBlend = driver?.IsLocal ?? false ? 0 : 1;
                generalSFXSource.minDistance = minimum3DSoundDistance;
                generalSFXSource.maxDistance = maximum3DSoundDistance;
                generalSFXSource.spread = 180;

                engineSource.rolloffMode = AudioRolloffMode.Linear;
                engineSource.minDistance = generalSFXSource.minDistance;
                engineSource.maxDistance = generalSFXSource.maxDistance;
                engineSource.spread = 180;

                squealSource.rolloffMode = AudioRolloffMode.Linear;
                squealSource.minDistance = generalSFXSource.minDistance;
                squealSource.maxDistance = generalSFXSource.maxDistance;
                engineSource.spread = 180;
            }
        } catch (SoundPlayer.MissingSoundException ex) {
            LowDebug.LogError(ex);
        }

        // The sources are stopped right after they are made when sound is off for this car.
        if (isSoundDisabled)
        {
            if (squealSource)
                SoundPlayer.StopSound(squealSource);
            if (engineSource)
                SoundPlayer.StopSound(engineSource);
        }

        foreach (Transform dt in directionalTires)
            directionalTiresOriginalRotation[dt] = dt.localEulerAngles.y;

        foreach (TrailRenderer tr in trails)
            tr.emitting = false;

        foreach (Transform t in tires)
            tiresOriginalVerticalPosition[t] = t.localPosition.y;

        // Starts the eased top speed at the sheet value, so the car begins without a boost.
        currentMaximumSpeed = sheet.maxSpeed;

        // Demo cars write raw colours and skip the palette. SetRawColors loops over colors.Length,
        // so the array passed in needs at least that many entries.
        if (driver && driver.IsDemoCircular)
            SetRawColors(new Color [] { demoCircularColor1, demoCircularColor2 });
        // Headlights are set later, in Update, once the track is loaded and the ambient light can
        // be read.
        shouldUpdateHeadlights = true;
    }

    private void Update()
    {
        // Runs once, on the first frame after the track has loaded.
        if (shouldUpdateHeadlights && TrackMaster.IsLoaded())
        {
            UpdateHeadlights(EnvironmentalLight.GetHeadlightsIntensity(), EnvironmentalLight.GetHeadlightsStatus());
            shouldUpdateHeadlights = false;
        }

        try
        {
            // Sources that Start could not make yet are made with the same settings. The general
            // one needs no sound bank, so it is made with the sound off too, to play nothing.
            if (generalSFXSource == null)
            {
                generalSFXSource = gameObject.AddComponent<AudioSource>();
                generalSFXSource.rolloffMode = AudioRolloffMode.Linear;
                generalSFXSource.dopplerLevel = 0;
                generalSFXSource.spatialBlend = driver?.IsLocal ?? false ? 0 : 1;
                generalSFXSource.minDistance = minimum3DSoundDistance;
                generalSFXSource.maxDistance = maximum3DSoundDistance;
                generalSFXSource.spread = 180;
            }
            // A missing sound throws before the source is assigned. That source then stays null
            // and is tried again on the next frame.
            if (!Game.i.disableSound)
            {
                if (squealSource == null)
                {
                    squealSource = SoundPlayer.PlaySoundAttached("bgs_tire_squeal", transform, SoundPlayer.EChannelType.SFX, 0);
                    squealSource.spatialBlend = driver?.IsLocal ?? false ? 0.7f : 1;
                    squealSource.rolloffMode = AudioRolloffMode.Linear;
                    squealSource.minDistance = generalSFXSource.minDistance;
                    squealSource.maxDistance = generalSFXSource.maxDistance;
                }
                if (engineSource == null)
                {
                    engineSource = SoundPlayer.PlaySoundAttached("bgs_engine_" + (sheet.engine.ToString()).ToLower(), transform, SoundPlayer.EChannelType.SFX, 0.3f);
                    engineSource.spatialBlend = driver?.IsLocal ?? false ? 0.7f : 1;
                    engineSource.rolloffMode = AudioRolloffMode.Linear;
                    engineSource.minDistance = generalSFXSource.minDistance;
                    engineSource.maxDistance = generalSFXSource.maxDistance;
                    engineSource.spread = 180;
                }
            }
        } catch (SoundPlayer.MissingSoundException) { }

        // Repeated every frame, so turning sound off also silences sources made late in Update.
        if (isSoundDisabled)
        {
            if (squealSource)
                SoundPlayer.StopSound(squealSource);
            if (engineSource)
                SoundPlayer.StopSound(engineSource);
        }

        if (!driver) return;
        if (driver.IsLocal && Input.GetButtonDown("Fire1"))
            driver.Horn();
    }

    private void FixedUpdate()
    {
        // All the modifiers are read once at the top of the step, so every calculation below uses
        // the same values.
        float weight = GetWeightWithModifiers();
        float sheetInertia = GetSheetInertiaWithModifiers();
        float acceleration = GetSheetAccelerationWithModifiers();
        float maxSpeed = GetSheetMaxSpeedWithModifiers();
        float steerForce = GetSteerForceWhenTurningWithModifiers();
        float turnSpeed = GetTurnSpeedWithModifiers();

        body.mass = weight;

        // A null entry means the hover point's ray found no ground within sheet.groundCheckLength.
        Dictionary<Transform, float?> hoverPointGroundDistance = new Dictionary<Transform, float?>();

        bool wasGrounded = isGrounded;
        // The car is taken as grounded until one hover point misses.
        isGrounded = true;
        canPropel = false;

        foreach (Transform hp in hoverPoints)
        {
            float? rayLength = CheckGroundDistance(hp.position);
            if (rayLength == null)
                isGrounded = false;

            hoverPointGroundDistance.Add(hp, rayLength);
        }

        // On landing, the accumulator is matched to the real forward speed so that it does not
        // jump. For example, landing at 15 with a top speed of 30 sets it to 0.5.
        if (!wasGrounded && isGrounded)
        {
            currentSpeed = transform.InverseTransformDirection(body.velocity).z;
            forwardAccumulator = currentSpeed / maxSpeed;
        }

        // More than two contacts are needed, so three out of four hover points touching is enough
        // to drive.
        canPropel = hoverPoints.Where(o => hoverPointGroundDistance[o] != null).Count() > 2;

        // A frozen car becomes kinematic, stops moving and stops smoking. The return skips input,
        // forces, visuals and sound for this step.
        if (isFrozen)
        {
            body.isKinematic = true;
            body.velocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            ParticleSystem.EmissionModule emissionModule = shuriken.emission;
            emissionModule.rateOverTime = 0;
            return;
        }
        body.isKinematic = false;

        // Only cars simulated on this machine read input and drive. Remote and ghost cars get
        // their motion elsewhere.
        if (driver && !driver.IsRemote && !driver.IsGhost)
        {
            float horizontalInput = 0, verticalInput = 0;

            // While paralyzed, both inputs stay 0, so the accumulators ease toward a stop.
            if (!isParalyzed)
            {
                if (driver.IsLocal)
                {
                    horizontalInput = Input.GetAxis("Horizontal");
                    verticalInput = Input.GetAxis("Vertical");

                    if (Game.i.cheats.lockSteering)
                        horizontalInput = driver.zombieInputs.x;
                }

                // Zombie and demo drivers replace both axes with their scripted inputs, even when
                // they are also local.
                if (driver.IsZombie || driver.IsDemoCircular)
                {
                    horizontalInput = driver.zombieInputs.x;
                    verticalInput = driver.zombieInputs.y;
                }
            }

            float verticalOutput = canPropel ? verticalInput : verticalInput;

            // Caps reverse input. For example, a backwardsSpeedLimit of 0.5 turns an input of -1
            // into -0.5.
            if (verticalOutput < 0)
                verticalOutput = Mathf.Max(-sheet.backwardsSpeedLimit, verticalOutput);

            // While throttle is held and the car moves backwards, the steering sign is flipped so
            // that it follows the rear of the car. With no throttle, the input is left unchanged.
            horizontalInput = verticalOutput == 0 ? horizontalInput : Mathf.Sign(forwardAccumulator) * horizontalInput;

            // The steering target is scaled by horizontal speed over CONST_TURN. For example, a
            // speed of 10 allows 0.4 of the input. With no input, the lower turnResetSpeed is used
            // as the easing rate.
            turnAccumulator = Mathf.Lerp(turnAccumulator, horizontalInput * Mathf.Min(1, Mathf.Abs(GetRealHorizontalSpeed() / CONST_TURN)), (horizontalInput == 0 ? turnResetSpeed : turnSpeed) * CONST_DELTA);

            float accelerationOutput = 0;

            // Coasting rate is 0.1 - inertia/10. An inertia of 0 decays the accumulator by 10% per
            // step. An inertia of 1 or more gives 0 or less, which Mathf.Lerp clamps to no decay.
            if (verticalOutput == 0)
                accelerationOutput = 1 - sheetInertia / 10f - 0.9f;
            else if (Mathf.Sign(verticalOutput) == Mathf.Sign(forwardAccumulator))
                accelerationOutput = acceleration * CONST_DELTA;
            else
                accelerationOutput = Mathf.Max(acceleration, Mathf.Clamp01(1 - sheetInertia / 10f) * Mathf.Min(forwardInversionMultiplier, 1 / body.velocity.magnitude)) * CONST_DELTA;

            forwardAccumulator = Mathf.Lerp(forwardAccumulator, verticalOutput, accelerationOutput);

            currentSpeed = forwardAccumulator * maxSpeed;
            // Turning sheds speed. For example, a turnAccumulator of 0.5 with a turnSpeedRedux of
            // 0.2 gives 10% below the throttle speed.
            currentSpeed = Mathf.Lerp(currentSpeed, 0, Mathf.Abs(turnAccumulator * sheet.turnSpeedRedux));

            foreach (Transform t in directionalTires)
                t.localEulerAngles = Vector3.Scale(Vector3.one - Vector3.up, t.localEulerAngles) + directionalTiresOriginalRotation[t] * Vector3.up + maxTireDegAmplitude * turnAccumulator * Vector3.up;

            // Target yaw rate. It also pushes the car sideways, scaled by steerForce, in the
            // velocity write below.
            localSpin = turnAccumulator * sheet.maxTurn;

            if (isGrounded && canPropel)
            {
                // The forward part of the velocity is replaced by currentSpeed, and localSpin *
                // steerForce is added to the sideways part each step. Vertical motion is kept.
                body.velocity = transform.TransformVector(Vector3.Scale(Vector3.one - Vector3.forward, transform.InverseTransformVector(body.velocity)) + Vector3.forward * currentSpeed + Vector3.right * localSpin * steerForce);
            }

            // Only the yaw part of the spin is overwritten, so pitch and roll from the physics
            // carry on. This happens in the air as well.
            body.angularVelocity = transform.TransformVector(Vector3.Scale(Vector3.one - Vector3.up, transform.InverseTransformVector(body.angularVelocity)) + Vector3.up * localSpin);

            // In a wind volume without ground contact, forward speed blends toward currentSpeed by
            // airControl, and sideways speed is capped at maxSpeed * airControl.
            if (!canPropel && isInWindVolume)
            {
                Vector3 localVelocities = transform.InverseTransformVector(body.velocity);
                localVelocities.z = Mathf.Lerp(localVelocities.z, currentSpeed, sheet.airControl);
                localVelocities.x = Mathf.Clamp(localVelocities.x, -sheet.maxSpeed * sheet.airControl, sheet.maxSpeed * sheet.airControl);
                body.velocity = transform.TransformVector(localVelocities);
            }
            gravity.useGravity = !isInWindVolume;
        }

        // Cars with no driver also get hover, friction and tilt correction, so a parked car still
        // floats.
        if (driver == null || (!driver.IsRemote && !driver.IsGhost))
        {
            ApplyHoverForce(hoverPointGroundDistance);
            if (isGrounded)
                ApplyFriction();
            // Stabilization is skipped when either the cheat flag or this car's own flag is set.
            if (!Game.i.cheats.disableStabilization && !disableStabilization)
                StabilizeVehicle();
            // A possible flip starts a delayed, non-forced Return aimed 1.5 units above the
            // current spot. isReturning stops a second one from starting.
            if (IsUpsideDown() && !isReturning)
                StartCoroutine(Return(transform.position + Vector3.up * 1.5f, transform.eulerAngles.y, false));
        }

        currentMaximumSpeed = Mathf.Lerp(currentMaximumSpeed, sheet.maxSpeed + powerUpMaxSpeedBonuses, boostEffectChangeSpeed * CONST_DELTA);

        // The body model yaws by driftImpression, scaled by turn and by the fraction of top speed.
        // It also tilts 4 degrees about its X axis at a full turn.
        visuals.transform.localEulerAngles = Vector3.up * originalVisualsAngle + Vector3.up * driftImpression * turnAccumulator * (GetRealHorizontalSpeed() / sheet.maxSpeed) + Vector3.right * 4 * turnAccumulator;

        foreach (Transform t in tires)
        {
            RaycastHit hit;
            // Each wheel's ray starts at the wheel's rest height in the parent's space and reaches
            // only 0.2 units down. Beyond that, the wheel eases back to rest.
            if (isGrounded && Physics.Raycast(t.transform.parent.TransformPoint(0, tiresOriginalVerticalPosition[t], 0), Vector3.down, out hit, maxTiresDistance, groundLayerMask))
            {
                Vector3 hitPointLocalPosition = t.transform.parent.InverseTransformPoint(hit.point) + (tireHalfSize * Vector3.up);
                t.localPosition = new Vector3(t.localPosition.x, Mathf.Lerp(t.localPosition.y, hitPointLocalPosition.y, tireLerp * CONST_DELTA), t.localPosition.z);
            }
            else
                t.localPosition = new Vector3(t.localPosition.x, Mathf.Lerp(t.localPosition.y, tiresOriginalVerticalPosition[t], tireLerp * CONST_DELTA), t.localPosition.z);
        }

        ParticleSystem.EmissionModule smokeEmission = shuriken.emission;

        // The squeal is reset to silent every step and is raised below only while drifting.
        if (squealSource != null)
            squealSource.volume = 0;

        if (isGrounded)
        {
            smokeEmission.rateOverTime = currentSpeed * 0.4f;

            // The car counts as drifting when oiled or when its yaw rate is above 60% of maxTurn.
            if (isOiled || Mathf.Abs(body.angularVelocity.y) > sheet.maxTurn * 0.6f)
            {
                foreach (TrailRenderer tr in trails)
                    tr.emitting = true;

                if (squealSource != null)
                    squealSource.volume = (Mathf.Abs(body.angularVelocity.y / (sheet.maxTurn / 2f)) - 1) * Game.options.sfxVolume;
            }
            else
                foreach (TrailRenderer tr in trails)
                    tr.emitting = false;
        }
        else
        {
            foreach (TrailRenderer tr in trails)
                tr.emitting = false;
            smokeEmission.rateOverTime = 0;
        }

        if (engineSource != null)
            engineSource.pitch = Mathf.Lerp(engineSource.pitch, 0.8f + ((isGrounded ? Mathf.Abs(currentSpeed / sheet.maxSpeed) : forwardAccumulator * 2) * sheet.pitchMultiplier), Time.fixedDeltaTime * 10);
    }

    /// <summary>
    /// Scales the sheet's headlight strength by the ambient factor, and writes the same factor into
    /// each renderer's material so the model's lamps glow to match.
    /// </summary>
    private void UpdateHeadlights(float intensity, bool areEnabled)
    {
        foreach (Light l in headLights)
        {
            l.enabled = areEnabled;
            l.intensity = intensity * headlightsIntensity;
            l.color = sheet.headlightsColor;
        }

        foreach (Renderer r in renderers)
            r.sharedMaterial.SetFloat("_HeadlightsValue", intensity);
    }

    /// <summary>
    /// Pushes each touching hover point along its up axis with strength groundRepulsion * (1 - d /
    /// groundCheckLength). For example, a repulsion of 20, a length of 1 and a d of 0.25 give 15,
    /// which falls to 0 at the end of the ray. The debug rays show hits in green and misses in red.
    /// </summary>
    private void ApplyHoverForce(Dictionary<Transform, float?> hoverPointGroundDistance)
    {
        foreach (Transform hp in hoverPoints)
        {
            if (hoverPointGroundDistance[hp] != null)
            {
                float groundAttraction = sheet.groundRepulsion * (1 - ((float)hoverPointGroundDistance[hp] / sheet.groundCheckLength));
                body.AddForceAtPosition(hp.up * groundAttraction, hp.position, ForceMode.Acceleration);
                Debug.DrawRay(new Vector3(hp.position.x, hp.position.y, hp.position.z), -hp.up * sheet.groundCheckLength, Color.green, 0.3f);
            }
            else
                Debug.DrawRay(new Vector3(hp.position.x, hp.position.y, hp.position.z), -hp.up * sheet.groundCheckLength, Color.red, 0.3f);
        }
    }

    /// <summary>
    /// Grounded damping in local space: forward speed by forwardFriction, sideways by sideFriction,
    /// and each spin axis by its own rate. All are scaled by CONST_DELTA.
    /// </summary>
    private void ApplyFriction()
    {
        Vector3 localVelocities = transform.InverseTransformVector(body.velocity);
        localVelocities.z = Mathf.Lerp(localVelocities.z, 0, CONST_DELTA * sheet.forwardFriction);
        localVelocities.x = Mathf.Lerp(localVelocities.x, 0, CONST_DELTA * sideFriction);
        body.velocity = transform.TransformVector(localVelocities);

        Vector3 localAngularVelocities = transform.InverseTransformVector(body.angularVelocity);
        localAngularVelocities.y = Mathf.Lerp(localAngularVelocities.y, 0, CONST_DELTA * sheet.turnFriction);
        localAngularVelocities.x = Mathf.Lerp(localAngularVelocities.x, 0, CONST_DELTA * pitchWobbleDrag);
        localAngularVelocities.z = Mathf.Lerp(localAngularVelocities.z, 0, CONST_DELTA * rollWobbleDrag);
        body.angularVelocity = transform.TransformVector(localAngularVelocities);

        // Only downward vertical speed is damped, because Max(0, vy) is the target. A fall is
        // slowed, but a bounce upward is kept.
        body.velocity = new Vector3(body.velocity.x, Mathf.Lerp(body.velocity.y, Mathf.Max(0, body.velocity.y), verticalAirDrag * CONST_DELTA), body.velocity.z);
    }

    /// <summary>
    /// Angles are wrapped to the range -180 to 180 and scaled by how far they are toward the limit.
    /// For example, a roll of 10 degrees gives 0.5 of the force, applied against the tilt. Pitch is
    /// corrected only in the air.
    /// </summary>
    private void StabilizeVehicle()
    {
        float finalStabilizationForce = torkCompensationForce;
        if (isInWindVolume)
            finalStabilizationForce = 80;

        float zRot = transform.localEulerAngles.z > 180 ? transform.localEulerAngles.z - 360 : transform.localEulerAngles.z;
        float zSlope = Mathf.Min(Mathf.Abs(zRot), (float)maxTorqueCompensationDeg) / maxTorqueCompensationDeg;
        body.AddRelativeTorque(Vector3.forward * zSlope * finalStabilizationForce * (-1 * Mathf.Sign(zRot)), ForceMode.Acceleration);

        if (!isGrounded)
        {
            float xRot = transform.localEulerAngles.x > 180 ? transform.localEulerAngles.x - 360 : transform.localEulerAngles.x;
            float xSlope = Mathf.Min(Mathf.Abs(xRot), (float)maxPitchCompensationDeg) / maxPitchCompensationDeg;
            body.AddRelativeTorque(Vector3.right * brStabilizationForce * xSlope * (-1 * Mathf.Sign(xRot)), ForceMode.Acceleration);
        }
    }

    /// <summary>
    /// Indexes at or beyond the sheet's colour count are ignored with a warning. A longer index
    /// grows the array, keeping the old entries and filling the gaps with 0. For example, length 2
    /// with i = 3 gives length 4.
    /// </summary>
    public void SetColor(byte color, int i)
    {
        if (i >= sheet.colors)
        {
            Debug.LogWarning("Attempted to set color " + i + " of " + name + " but sheet only have " + sheet.colors + " colors");
            return;
        }

        if (i >= colors.Length)
        {
            byte[] newColors = new byte[i + 1];
            for (int j = 0; j <= i; j++)
                newColors[j] = j < colors.Length ? colors[j] : (byte)0;
            colors = newColors;
        }

        colors[i] = color;
        ApplyColors();
    }
    /// <summary>
    /// Keeps the caller's array itself, so later changes made through either reference are shared.
    /// </summary>
    public void SetColors(byte[] colors)
    {
        this.colors = colors;
        ApplyColors();
    }

    /// <summary>
    /// Entries past sheet.colors stay 0. For example, a one-colour sheet gets a random first entry
    /// and palette index 0 second.
    /// </summary>
    public void SetRandomColor()
    {
        // A fresh array is made, with two entries or one per colour of a sheet that has more.
        colors = new byte[Mathf.Max(2, sheet.colors)];
        for (int i = 0; i < sheet.colors; i++)
            colors[i] = (byte)UnityEngine.Random.Range(0, Game.CAR_COLORS.Length);
        ApplyColors();
    }

    /// <summary>
    /// Loops over the length of the current colors array, so newColors must be at least that long.
    /// </summary>
    private void SetRawColors(Color[] newColors)
    {
        foreach (Renderer r in renderers)
            for (int i = 0; i < colors.Length; i++)
                r.sharedMaterial.SetColor("_Color" + (i + 1), newColors[i]);
    }

    /// <summary>
    /// The driver gets the same array reference, so later in-place SetColor writes reach it too.
    /// </summary>
    private void ApplyColors()
    {
        foreach (Renderer r in renderers)
            for (int i = 0; i < colors.Length; i++)
                r.sharedMaterial.SetColor("_Color" + (i + 1), Game.CAR_COLORS[colors[i]]);

        if (driver)
            driver.colors = colors;
    }

    /// <summary>
    /// The list is only added to and removed from here.
    /// </summary>
    public void EnablePowerUp(PowerUp.EType type)
    {
        activePowerUps.Add(type);
    }

    public void DisablePowerUp(PowerUp.EType type)
    {
        activePowerUps.Remove(type);
    }

    /// <summary>
    /// Casts along the car's own down axis, but returns the world height difference between the
    /// origin and the hit. On a slope this is shorter than the ray length.
    /// </summary>
    private float? CheckGroundDistance(Vector3 origin)
    {
        RaycastHit groundRay;
        if (Physics.Raycast(origin, -transform.up, out groundRay, sheet.groundCheckLength, groundLayerMask.value))
            return origin.y - groundRay.point.y;

        return null;
    }

    /// <summary>
    /// Casts 2 units straight down from just above the pivot. It uses the default raycast layers,
    /// not groundLayerMask.
    /// </summary>
    private bool IsAgainstGround()
    {
        if (Physics.Raycast(transform.position + Vector3.up * 0.1f, Vector3.down, 2))
            return true;
        return false;
    }

    /// <summary>
    /// A roll beyond 20 degrees counts as flipped when something is below the car. With nothing
    /// below, it counts only once the car has fully stopped.
    /// </summary>
    private bool IsUpsideDown()
    {
        if (Mathf.Abs(transform.localEulerAngles.z > 180 ? transform.localEulerAngles.z - 360 : transform.localEulerAngles.z) > 20)
        {
            if (!IsAgainstGround())
                return body.velocity.magnitude == 0;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Speed in the world XZ plane, ignoring vertical motion.
    /// </summary>
    private float GetRealHorizontalSpeed()
    {
        return Vector3.Scale(Vector3.one - Vector3.up, body.velocity).magnitude;
    }

    /// <summary>
    /// Forced return: it skips the wait and the flip recheck and starts repositioning at once.
    /// </summary>
    public void Return(Vector3 targetPosition, float targetRotationY)
    {
        StartCoroutine(Return(targetPosition, targetRotationY, true));
    }

    /// <summary>
    /// Paralyze and Unparalyze bracket the move, and the car sits on the no-collide layer with
    /// gravity off. Each step moves it a fraction time/5 of the remaining gap, which rises to about
    /// 0.2, so the car eases toward the target.
    /// </summary>
    private IEnumerator Return(Vector3 targetPosition, float targetRotationY, bool force)
    {
        isReturning = true;

        Quaternion targetRotation = Quaternion.Euler(0, targetRotationY, 0);

        if (!force)
        {
            // A non-forced return waits, then gives up if the car has righted itself in the
            // meantime.
            yield return new WaitForSeconds(timeBeforeReturn);
            if (!IsUpsideDown())
            {
                isReturning = false;
                yield break;
            }
        }

        Paralyze();

        SetReplacementMaterialOnRenderers();

        gameObject.layer = LayerMask.NameToLayer(replacementLayer);
        Gravity grav = GetComponent<Gravity>();
        grav.useGravity = false;

        float time = 0;

        LowDebug.Log("Replacing/returning vehicle " + name + " at position " + targetPosition + ", putting the oiledmaluses to zero (were at " + oiledMaluses + ")");
        // The oil counter is cleared outright rather than decremented, so later
        // DeclareWindVolumeExit-style paired decrements from oil sources can push it below zero.
        oiledMaluses = 0;

        while (time < returnTime)
        {
            transform.position = Vector3.Slerp(transform.position, targetPosition, time / 5f);
            transform.rotation = Quaternion.Slerp(transform.rotation, targetRotation, time / 5f);
            body.velocity = Vector3.zero;
            body.angularVelocity = Vector3.zero;
            // The accumulators are zeroed every step, so when control returns, FixedUpdate starts
            // from a standstill.
            forwardAccumulator = 0f;
            turnAccumulator = 0f;
            currentSpeed = 0f;
            localSpin = 0f;
            time += Time.fixedDeltaTime;
            yield return new WaitForFixedUpdate();
        }

        grav.useGravity = true;
        isReturning = false;
        Unparalyze();
        SetCarMaterialOnRenderers();
        // Goes back to "Ghost" or "Car", depending on the driver at this moment.
        gameObject.layer = LayerMask.NameToLayer(defaultLayer);
    }

    /// <summary>
    /// Uses the driver's horn id and the general source. driver is read without a null check.
    /// </summary>
    public void PlayHorn()
    {
        if (isSoundDisabled) return;
        SoundPlayer.PlaySoundOnSource("sfx_horn_" + driver.horn, generalSFXSource, SoundPlayer.EChannelType.SFX);
    }

    public void DisableSound()
    {
        ToggleSound(false);
    }

    /// <summary>
    /// Only sets the flag. Start, Update, PlayHorn and OnCollisionEnter read it.
    /// </summary>
    public void ToggleSound(bool value)
    {
        isSoundDisabled = !value;
    }

    /// <summary>
    /// Paired with DeclareWindVolumeExit, so overlapping volumes keep the effect until the last one
    /// is left.
    /// </summary>
    public void DeclareWindVolumeEntry()
    {
        windVolumeEntries++;
    }

    public void DeclareWindVolumeExit()
    {
        windVolumeEntries--;
    }

    /// <summary>
    /// Car hits need a speed above 3 and wall hits above 5. The cooldown starts only when an effect
    /// actually plays.
    /// </summary>
    private void OnCollisionEnter(Collision collision)
    {
        if (Time.time < lastCollision + collisionFeedbackCooldown) return;

        Vehicle vehicle = collision.gameObject.GetComponent<Vehicle>();
        if (vehicle != null)
        {
            if (currentSpeed > 3)
            {
                if (SoundPlayer.LoadingProgression >= 1 && !isSoundDisabled)
                    SoundPlayer.PlaySoundOnSource("sfx_car_hit_against_car", generalSFXSource, SoundPlayer.EChannelType.SFX, Mathf.Clamp01(currentSpeed/ currentMaximumSpeed), true);

                // Pushes the other car from 2 units above this one with 30 * speed * weight / 2,
                // capped at 500. For example, a speed of 10 and a weight of 2 give 300.
                vehicle.body.AddExplosionForce(Mathf.Clamp(30f * (currentSpeed) * (sheet.weight) / 2f, 0, 500), transform.position + Vector3.up * 2, 10, 1);

                GameObject hit = Instantiate(Game.i.library.carHitEffect, collision.contacts[0].point, Quaternion.identity);
                Renderer r = hit.GetComponent<Renderer>();
                // The hit effect gets its own material copy for its colour, and the copy is
                // destroyed with the effect after 1 second.
                r.sharedMaterial = Instantiate(r.sharedMaterial);
                r.sharedMaterial.color = driver?.IsDemoCircular ?? false ? demoCircularColor1 : Game.CAR_COLORS[vehicle.colors[0]];
                Destroy(hit, 1);
                Destroy(r.sharedMaterial, 1);

                lastCollision = Time.time;
            }

            // The zombie callback runs for any car contact outside the cooldown, whatever the
            // speed.
            if (driver && driver.IsZombie)
                driver.OnZombieCollide(vehicle.driver);
            return;
        }

        if (currentSpeed > 5)
        {
            if (SoundPlayer.LoadingProgression >= 1 && !isSoundDisabled)
                SoundPlayer.PlaySoundOnSource("sfx_car_hit_against_wall", generalSFXSource, SoundPlayer.EChannelType.SFX, Mathf.Clamp01(currentSpeed / currentMaximumSpeed) * 0.8f, true);

            GameObject hit = Instantiate(Game.i.library.carHitEffect, collision.contacts[0].point, Quaternion.identity);
            Renderer r = hit.GetComponent<Renderer>();
            r.sharedMaterial = Instantiate(r.sharedMaterial);
            r.sharedMaterial.color = driver?.IsDemoCircular ?? false ? demoCircularColor1 : Game.CAR_COLORS[colors[0]];
            Destroy(hit, 1);
            Destroy(r.sharedMaterial, 1);

            lastCollision = Time.time;
        }
    }

    /// <summary>
    /// Oil fixes inertia at 1, which makes the coasting rate in FixedUpdate zero.
    /// </summary>
    private float GetSheetInertiaWithModifiers()
    {
        if (!isOiled)
            return sheet.inertia;

        return 1;
    }

    private float GetTurnSpeedWithModifiers()
    {
        if (!isOiled)
            return sheet.turnSpeed;

        return 0.5f;
    }

    /// <summary>
    /// While oiled, steering adds no sideways push.
    /// </summary>
    private float GetSteerForceWhenTurningWithModifiers()
    {
        if (!isOiled)
            return sheet.steerForceWhenTurning;

        return 0;
    }

    private float GetWeightWithModifiers()
    {
        return sheet.weight;
    }

    private float GetSheetAccelerationWithModifiers()
    {
        return sheet.acceleration + powerUpAccelerationBonuses;
    }

    private float GetSheetMaxSpeedWithModifiers()
    {
        return currentMaximumSpeed;
    }

    public bool IsBeingReturned()
    {
        return isReturning;
    }

    /// <summary>
    /// Each Paralyze needs a matching Unparalyze. A count left above zero keeps the car paralyzed.
    /// </summary>
    public void Paralyze()
    {
        paralyzises++;
    }

    public void Unparalyze()
    {
        paralyzises--;
    }

    /// <summary>
    /// Each Freeze needs a matching Unfreeze, and while the count is above zero the car stays
    /// kinematic.
    /// </summary>
    public void Freeze()
    {
        freezes++;
    }

    public void Unfreeze()
    {
        freezes--;
    }

    /// <summary>
    /// Turns the car into an inert prop: silent, gravity off, all colliders off, paralyzed and
    /// frozen. Nothing here undoes it.
    /// </summary>
    public void MakeFake()
    {
        name = "FAKE_" + name;
        DisableSound();
        GetComponent<Gravity>().useGravity = false;
        foreach (Collider c in GetComponentsInChildren<Collider>())
            c.enabled = false;

        Paralyze();
        Freeze();
    }

    public float GetCurrentSpeed()
    {
        return currentSpeed;
    }

    /// <summary>
    /// A fraction of the sheet's top speed. It goes above 1 with speed boosts and below 0 when
    /// reversing.
    /// </summary>
    public float GetSpeedAmount()
    {
        return currentSpeed / sheet.maxSpeed;
    }

    public bool IsParalyzed()
    {
        return isParalyzed;
    }
}
