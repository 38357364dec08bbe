/*
 * Places a track piece on the grid and links it to the pieces it leads into. UpdateConnections
 * turns each of the sheet's possible connections by the current quarter-turn via
 * GetRotatedConnection, then scans the grid through TrackMaster for a piece whose rotated entry
 * meets that exit, storing the result for GetNext under the entry direction. Update runs every
 * frame: it switches layer and looping sound with isPlaced, fades hint and selection tints on
 * per-part material copies, keeps the shared material's biome in step, and triggers a track
 * validity check when the part becomes placed. Rotation is animated by a coroutine in 90 degree
 * steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ObvoTia.Shared;
using UnityEngine;

public class TrackPart : MonoBehaviour
{
    public Transform meshObject;
    public float rotationTime = 0.5f;
    public bool isRotating;
    public Vector3 rotationOffset;
    public PierceableBlock pierceableBlock;
    public string soundToPlay;
    /// <summary>
    /// Only GetLayoutProximity reads it, and the default -1 keeps the lift there at zero.
    /// </summary>
    public int unreliableLayoutIndex { private get; set; } = -1;
    /// <summary>
    /// gridPosition returns the first entry, so this list must be filled before connections or
    /// neighbours are looked up.
    /// </summary>
    [HideInInspector] public List<Vector3Int> gridPositions = new List<Vector3Int>();
    // 2D vector: entry direction, 'TrackPart' output: aka what is next to go
    private Dictionary<Vector2Int, TrackPartConnection> connections = new Dictionary<Vector2Int, TrackPartConnection>();
    /// <summary>
    /// Holds each renderer's shared material while InstantiateMaterials has swapped in a copy;
    /// RevertMaterials restores from it and empties it.
    /// </summary>
    private Dictionary<Renderer, Material> originalMaterials = new Dictionary<Renderer, Material>();
    /// <summary>
    /// Width, Height, Length
    /// </summary>
    public Vector3Int size => new Vector3Int(sheet.sizeX, 0, sheet.sizeZ);
    public TrackPartSheet sheet { get; set; }
    public Renderer[] renderers { get; set; }
    public bool isPlaced { get; set; }
    public bool doNotUpdateObvoTia { get; set; }
    private bool wasPlaced;
    /// <summary>
    /// An empty list is reported as a plain Exception naming the part instead of the index error.
    /// </summary>
    public Vector3Int gridPosition
    {
        get
        {
            try
            {
                return gridPositions[0];
            }
            catch (ArgumentOutOfRangeException e)
            {
                throw new Exception("Tried to get a grid position from " + name + " BUT no grid positions are registered.... out of range. Should NOT happen.");
            }
        }
    }
    private bool isSelected;
    private float originalRotation;
    private Coroutine rotationCoroutine;
    private Color selectionColor;
    private float hintForce;
    private bool isHinted;
    private TrackInfo.EEnvironmentType previousEnvironment;
    private bool isPlayingSound => sourcePlaying != null;
    private bool areMaterialsInstantiated;
    private AudioSource sourcePlaying;

    private void Awake()
    {
        // Passing true includes inactive children, so hidden meshes also get the material swaps
        // and tints.
        renderers = GetComponentsInChildren<MeshRenderer>(true);
    }

    void Start()
    {
        foreach (var c in renderers)
        {
            // Non-custom parts whose material uses the library material's shader are switched to
            // that one shared material, so a single SetInt on it reaches every such part.
            if (!sheet.IsCustom && Game.i.library.trackPartMaterial.shader == c.sharedMaterial.shader)
            {
                c.sharedMaterial = Game.i.library.trackPartMaterial;
            }
        }

        Game.i.library.trackPartMaterial.SetInt("_Biome", (int)TrackMaster.environment);
    }

    /// <summary>
    /// Gives this part its own material copies so the tint properties set in Update don't change
    /// every part using the shared material; the flag makes the repeated per-frame calls cheap.
    /// </summary>
    private void InstantiateMaterials()
    {
        if (areMaterialsInstantiated)
        {
            return;
        }

        areMaterialsInstantiated = true;
        foreach (var c in renderers)
        {
            originalMaterials[c] = c.sharedMaterial;
            c.sharedMaterial = Instantiate(c.sharedMaterial);
        }
    }

    /// <summary>
    /// The flag keeps this from destroying the shared material when no copies exist; it runs on
    /// every frame that a part is neither hinted nor selected.
    /// </summary>
    public void RevertMaterials()
    {
        if (!areMaterialsInstantiated)
        {
            return;
        }

        areMaterialsInstantiated = false;
        foreach (var c in renderers)
        {
            Destroy(c.sharedMaterial);
            c.sharedMaterial = originalMaterials[c];
        }
        
        originalMaterials.Clear();
    }

    public void Staticize()
    {
        // Both catch branches log the same warning, so a part without a mesh object doesn't stop
        // its caller.
        try
        {
            meshObject.gameObject.isStatic = true;
        }
        catch (UnassignedReferenceException)
        {
            LowDebug.LogWarning("NO MESH OBJECT referenced on object " + gameObject + ". Please assign a mesh object for static batching.");
        }
        catch (NullReferenceException)
        {
            LowDebug.LogWarning("NO MESH OBJECT referenced on object " + gameObject + ". Please assign a mesh object for static batching.");
        }
    }
    
    public void Dynamicize()
    {
        try //Stupid unity not checking for valitidty when used in editor
        {
            meshObject.gameObject.isStatic = false;
        }
        catch (UnassignedReferenceException)
        {
            LowDebug.LogWarning("NO MESH OBJECT referenced on object " + gameObject + ". Please assign a mesh object for static batching.");
        }
        catch (NullReferenceException)
        {
            LowDebug.LogWarning("NO MESH OBJECT referenced on object " + gameObject + ". Please assign a mesh object for static batching.");
        }
    }

    /// <summary>
    /// Keys are entry directions into this part; a zero direction is rejected with an exception,
    /// while a direction with no stored connection gives null.
    /// </summary>
    public TrackPartConnection GetNext(Vector2Int comingFrom)
    {
        if (comingFrom == Vector2Int.zero)
        {
            throw new Exception("Tried to get next track of " + name + " from direction NONE, not possible...");
        }

        if (!connections.ContainsKey(comingFrom))
        {
            return null;
        }

        return connections[comingFrom];
    }

    public void UpdateConnections()
    {
        // Clearing first drops links found by an earlier call, so the whole table is rebuilt from
        // the current grid.
        connections.Clear();

        foreach (var input in sheet.possibleConnections)
        {
            var i = GetRotatedConnection(input);
            
            // dpos is the exit cell in grid coordinates.
            Vector3Int dpos = gridPosition + i.outputDelta;
            TrackPartConnection value = null;

            // The exit direction is 2D with its y standing for grid z; the larger component picks
            // the axis to scan along.
            bool isRowX = Mathf.Abs(i.outputDirection.x) > Mathf.Abs(i.outputDirection.y);
            // Scan length runs to the grid edge the exit faces on its axis, capped by the exit
            // cell's height plus one.
            int steps = isRowX
                ? (i.outputDirection.x > 0 ? TrackMaster.GRID_SIZE_X - gridPosition.x : gridPosition.x + 1)
                : (i.outputDirection.y > 0 ? TrackMaster.GRID_SIZE_Z - gridPosition.z : gridPosition.z + 1);
            steps = Mathf.Min(steps, dpos.y + 1);
            int stepSign = (int)Mathf.Sign(isRowX ? i.outputDirection.x : i.outputDirection.y);
            // Each step moves one column further along the exit axis, and the value check ends the
            // scan at the first match.
            for (int step = 0; step < steps; step++)
            {
                if (value != null)
                {
                    break;
                }

                // Within a column, cells are tried from the exit height down to 0; empty cells are
                // passed over, and a blocked cell ends the descent for that column only.
                for (int height = gridPosition.y + i.outputDelta.y; height >= 0; height--)
                {
                    Vector3Int actualdpos = new Vector3Int(dpos.x + (isRowX ? step : 0) * stepSign, height, dpos.z + (isRowX ? 0 : step) * stepSign);
                    if (TrackMaster.IsInGrid(actualdpos))
                    {
                        LowDebug.Log("Checking " + actualdpos + "...");

                        if (TrackMaster.IsNavigationBlocked(actualdpos))
                        {
                            LowDebug.Log("Navigation is blocked in " + actualdpos + ", stopping there.");
                            break;
                        }

                        TrackPart target = TrackMaster.GetFromGrid(actualdpos);
                        if (target == null)
                        {
                            continue;
                        }

                        foreach (var output in target.sheet.possibleConnections)
                        {
                            var o = target.GetRotatedConnection(output);
                            Vector3Int otherdpos = o.inputDelta + target.gridPosition;
                            // pos is dpos moved step − 1 cells along the exit direction, because
                            // o.inputDirection equals that direction whenever pos is used.
                            // Example: exit cell (5,2,3) facing (1,0): step 0 scans column x=5 and
                            // needs the target's entry at x=4, z=3; step 1 scans x=6 and needs
                            // x=5.
                            Vector3Int pos = i.outputDelta + gridPosition - new Vector3Int(o.inputDirection.x, 0, o.inputDirection.y) * (1 - step);
                            // Only a target entry facing the same way as this exit counts, and its
                            // entry cell is compared with pos after VoidY on both.
                            if (o.inputDirection == i.outputDirection)
                            {
                                if (otherdpos.VoidY() == pos.VoidY())
                                {
                                    LowDebug.Log("Connection established between " + name + " and " + target.name + "!");
                                    value = new TrackPartConnection
                                    {
                                        destination = target,
                                        gridEntryPoint = otherdpos,
                                        entryDirection = i.outputDirection
                                    };
                                    break;
                                }
                                else
                                {
                                    LowDebug.Log(otherdpos.VoidY() + " is not on " + pos.VoidY());
                                }
                            }
                        }

                        if (value != null)
                        {
                            break;
                        }
                    }

                }
            }

            if (value != null)
            {
                // Stored under the rotated input direction; two possible connections with the same
                // rotated input direction would make Add throw.
                connections.Add(i.inputDirection, value);
            }
        }
    }

    void Update()
    {
        // An unrefreshed hint fades at 2 per second, so it falls from 1 to 0 in half a second.
        if (!isHinted && hintForce > 0)
        {
            hintForce -= Time.deltaTime * 2;
        }
        if (isPlaced)
        {
            gameObject.layer = LayerMask.NameToLayer("TrackPart");
            // The looping sound starts only when a horizontal neighbour has the same sheet id and
            // this part sits on even x and z, so among identical neighbours only one cell in each
            // even-aligned 2 by 2 block plays it.
            if (soundToPlay.Length > 0 && !isPlayingSound)
            {
                var surroundings = TrackMaster.GetHorizontalSurroundings(this);

                if (surroundings.Find(o => o.sheet.id == sheet.id) != null && gridPosition.x % 2 == 0 && gridPosition.z % 2 == 0)
                {
                    sourcePlaying = SoundPlayer.PlaySoundAttached(soundToPlay, transform, SoundPlayer.EChannelType.BGS);
                }
            }
        }
        else
        {
            // Unplaced parts move to the NoCollide layer and stop their sound.
            gameObject.layer = LayerMask.NameToLayer("NoCollide");
            if (isPlayingSound)
            {
                SoundPlayer.StopSound(sourcePlaying);
            }
        }
        
        if (Game.i.isInGame)
        {
            // The selection tint is suppressed while in game.
            isSelected = false;
        }

        if (isHinted && hintForce < 1)
        {
            hintForce += Time.deltaTime * 2;
        }

        // A hint takes priority over selection; _ColorLerp is hintForce times 0.35, clamped, so a
        // fresh hint gives 0.35.
        if (hintForce > 0)
        {
            InstantiateMaterials();
            foreach (var r in renderers)
            {
                r.sharedMaterial.SetFloat("_ColorLerp", Mathf.Clamp01(hintForce * .35f));
                r.sharedMaterial.SetColor("_HintColor", Color.white);
            }
        }
        else if (isSelected)
        {
            InstantiateMaterials();
            foreach (var r in renderers)
            {
                r.sharedMaterial.SetFloat("_ColorLerp", 0);
                r.sharedMaterial.SetColor("_SelectionColor", selectionColor);
            }
        }
        else
        {
            RevertMaterials();
        }

        // The biome is written to the shared material, so a change seen by one part updates every
        // part using that material.
        if (previousEnvironment != TrackMaster.environment)
        {
            Game.i.library.trackPartMaterial.SetInt("_Biome", (int)TrackMaster.environment);
        }

        previousEnvironment = TrackMaster.environment;

        // If it's a new part, wasn't previously placed, and is placed -> Update all.
        if (!doNotUpdateObvoTia && isPlaced && !wasPlaced)
        {
            TrackMaster.CheckTrackValidity();
            LowDebug.Log("Validity is now " + TrackMaster.trackInfo.validity);
        }

        // The per-frame flags are cleared here, so SetIsSelected and SetIsHintedForThisFrame act
        // only until this part's next Update and must be called every frame to persist.
        wasPlaced = isPlaced;
        doNotUpdateObvoTia = false;
        isSelected = false;
        isHinted = false;

        // With the cheat on in game, the mesh is made non-static and lifted by GetLayoutProximity,
        // settling to 0 as the local player's track advancement nears this part's layout index.
        if (Game.i.cheats.landTrackParts && Game.i.isInGame)
        {
            meshObject.gameObject.isStatic = false;
            float proximity = GetLayoutProximity(Game.i.localPlayer);
            meshObject.localPosition = Vector3.up * proximity;
        }
    }

    private void OnDestroy()
    {
        if (isPlayingSound)
        {
            SoundPlayer.StopSound(sourcePlaying);
        }
    }

    public void SetIsSelected(Color selectionColor)
    {
        this.selectionColor = selectionColor;
        isSelected = true;
    }

    public void SetIsHintedForThisFrame()
    {
        isHinted = true;
        hintForce = 1;
    }

    public void Rotate()
    {
        // This request is ignored while a turn is running, so overlapping coroutines are never
        // started.
        if (isRotating)
        {
            return;
        }
        
        SoundPlayer.Play("sfx_trackpart_rotate", SoundPlayer.EChannelType.SFX);
        rotationCoroutine = StartCoroutine(RotateQuarterTurn());
    }

    public void EndRotation()
    {
        // Cuts the animation short by jumping to originalRotation plus 90 degrees, the same end
        // angle the coroutine aims for.
        if (!isRotating)
        {
            return;
        }

        if (rotationCoroutine != null)
        {
            StopCoroutine(rotationCoroutine);
        }
        // Scaling by (1,0,1) clears y and keeps x and z before the new y is added.
        transform.eulerAngles = Vector3.Scale(transform.eulerAngles, Vector3.one - Vector3.up) + Vector3.up * (originalRotation + 90);
        isRotating = false;
    }

    public IEnumerator RotateQuarterTurn()
    {
        if (isRotating)
        {
            yield break;
        }

        isRotating = true;

        // Saved in a field so EndRotation can snap to the same target.
        originalRotation = transform.eulerAngles.y;
        float currentRotation = originalRotation;
        float targetRotation = transform.eulerAngles.y + 90;
        float elapsedTime = 0;

        // SmoothStep clamps its factor, so the loop ends exactly at the target once elapsedTime
        // reaches rotationTime.
        while (currentRotation != targetRotation)
        {
            // Example: with rotationTime 0.5, after 0.25 seconds the factor is 0.5 and SmoothStep
            // gives 45 degrees past the start.
            currentRotation = Mathf.SmoothStep(originalRotation, targetRotation, elapsedTime / rotationTime);

            transform.eulerAngles = Vector3.Scale(transform.eulerAngles, Vector3.one - Vector3.up) + Vector3.up * currentRotation;
            elapsedTime += Time.deltaTime;

            yield return new WaitForEndOfFrame();
        }

        isRotating = false;
    }

    /// <summary>
    /// Example: 359.6 / 90 is 3.996, which rounds to 4 and wraps to 0 through the modulo.
    /// </summary>
    public int GetRotationIndex()
    {
        // Returns 0 to 3 from the y angle; an angle a bit under a multiple of 90 rounds to that
        // multiple's index.
        return Mathf.RoundToInt(transform.eulerAngles.y / 90) % 4;
    }

    /// <summary>
    /// Gets the actual connection status of this track with rotation applied.
    /// </summary>
    public PossibleConnection GetRotatedConnection(PossibleConnection p)
    {
        // The angle is a negative multiple of a quarter-turn in radians; each delta is shifted by
        // rotationOffset, turned by Rotate, shifted back and rounded to whole cells.
        int i = GetRotationIndex();

        float rad = -i * 90f * Mathf.Deg2Rad;
        var pivot = sheet.GetPivotPerRotationIndex(i);
        // Rotation correspond to a new pivot, which is useful to translate the values properly! Trust me ! Just try yourself you'll see (I think you fool)
        rotationOffset = new Vector3(
            pivot.x,
            0,
            pivot.y
        );

        // With useAutoPivot the sheet pivot is replaced by half the footprint minus one cell.
        // Example: size x=3, z=1 at index 2 gives −(2,0,0)·0.5 = (−1,0,0). rotationOffset is a
        // public field overwritten on every call.
        if (sheet.useAutoPivot)
        {
            switch (i)
            {
                case 0:
                    rotationOffset = Vector3.zero;
                    break;
                case 1:
                    rotationOffset = -new Vector3(size.x - 1, 0, size.x - 1) * .5f;
                    break;
                case 2:
                    rotationOffset = -new Vector3(size.x - 1, 0, size.z - 1) * .5f;
                    break;
                case 3:
                    rotationOffset = -new Vector3(size.z - 1, 0, size.z - 1) * .5f;
                    break;
            }
        }

        Vector2Int rotatedInDirection = p.inputDirection.Rotate(rad);
        Vector3 rotatedInDelta = ((Vector3)p.inputDelta + rotationOffset).Rotate(rad) - rotationOffset;
        Vector2Int rotatedOutDirection = p.outputDirection.Rotate(rad);
        Vector3 rotatedOutDelta = ((Vector3)p.outputDelta + rotationOffset).Rotate(rad) - rotationOffset;

        return new PossibleConnection
        {
            inputDelta = rotatedInDelta.Round(),
            inputDirection = rotatedInDirection,
            outputDelta = rotatedOutDelta.Round(),
            outputDirection = rotatedOutDirection
        };
    }

    /// <summary>
    /// Directions are 2D with y standing for grid z, as UpdateConnections converts them; deltas are
    /// cell offsets from gridPosition before rotation.
    /// </summary>
    [Serializable]
    public class PossibleConnection
    {
        public Vector3Int inputDelta;
        public Vector2Int inputDirection;
        public Vector3Int outputDelta;
        public Vector2Int outputDirection;
    }

    /// <summary>
    /// The result of a link: the part reached, its entry cell in grid coordinates, and the
    /// direction of travel into it.
    /// </summary>
    public class TrackPartConnection
    {
        public TrackPart destination;
        public Vector3Int gridEntryPoint;
        public Vector2Int entryDirection;
    }

    /// <summary>
    /// Example with unreliableLayoutIndex 10: a track element index of 9 or more gives 0, below 8
    /// gives the full 10, and at exactly 8 a distanceWithNext of 7 gives 7·2 − 10 = 4.
    /// </summary>
    private float GetLayoutProximity(Driver driver)
    {
        float verticalsize = 10;
        Race.Advancement advancement = driver.GetTrackAdvancement();
        
        // A negative index turns the lift off.
        if (unreliableLayoutIndex < 0 || advancement.trackElementIndex >= unreliableLayoutIndex - 1)
        {
            return 0;
        }

        if (advancement.trackElementIndex < unreliableLayoutIndex - 2)
        {
            return verticalsize;
        }
        
        return Mathf.Max(0, advancement.distanceWithNext * 2 - verticalsize);
    }
}
