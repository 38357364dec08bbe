/*
 * Drives in-editor building of a track on the 3D grid owned by TrackMaster. Each frame, Update
 * casts a ray from the mouse into placed parts or the ground and snaps a grid cursor. It then
 * tests whether the carried part (currentCursor) fits there and handles clicks to pick up, place,
 * rotate or erase parts. A flat quad marks the footprint, and the carried part bounces down onto
 * it, both coloured from gradients sampled on a one-second cycle. Removals run in a coroutine that
 * shrinks parts frame by frame, raising a static paralysis counter that stops Update from editing
 * until it finishes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using static ObvoTia.Shared.TrackInfo;

public class TrackEditor : MonoBehaviour
{
    /// <summary>
    /// Environments SetToNextEnvironment may land on; it must hold at least one enum value for its
    /// search loop to end.
    /// </summary>
    [SerializeField] private List<EEnvironmentType> allowedEnvironments;
    /// <summary>
    /// Layers the mouse ray can hit; a hit without a placed TrackPart is treated as the ground.
    /// </summary>
    public LayerMask trackPartMask;
    public Gradient selectionColor;
    public Gradient cannotPutColor;
    public Gradient hoverColor;

    public float highlightColorBoost;
    /// <summary>
    /// While either flag is set, Update hides the cursors, drops any carried part and does no
    /// editing.
    /// </summary>
    public bool isFileBrowserOpen;
    public bool isPauseMenuOpen;



    /// <summary>
    /// Last placed part the mouse ray hit; this class sets it but never clears it.
    /// </summary>
    public static TrackPart CurrentHoveredPart { get; private set; }

    /// <summary>
    /// Lowest corner cell of the carried part's footprint; clamped each move so the footprint stays
    /// inside the grid on X and Z.
    /// </summary>
    Vector3Int cursorGridPosition;
    TrackPart currentCursor;
    /// <summary>
    /// Placed part a click would take or erase; while carrying, a non-null value also blocks
    /// placement.
    /// </summary>
    TrackPart currentHovered;
    /// <summary>
    /// Drop height of the carried part; with colorKey it falls from this height to zero each
    /// second, then jumps back up.
    /// </summary>
    public float animHeight = 4;
    public float cursorLerpSpeed = 20;
    bool hasTrackArrival;
    /// <summary>
    /// True when the carried part was lifted off the track rather than taken from the library; such
    /// a part is never duplicated on placement.
    /// </summary>
    bool wasCurrentPartTaken;

    Vector3 cursorWorldPosition
    {
        get { return TrackMaster.GridToWorldPosition(cursorGridPosition); }
    }

    GameObject cursorPolygon;
    float cursorPolygonHeight = 0.01f;
    /// <summary>
    /// Time.time modulo 1, a 0 to 1 sawtooth repeating every second, used both to sample the
    /// gradients and to drive the drop animation.
    /// </summary>
    float colorKey;
    Material cursorPolygonMaterial;

    /// <summary>
    /// Raycast, snapping and fit tests run only on frames where the mouse moved since this
    /// position; otherwise the last results stay in effect.
    /// </summary>
    Vector2 lastMouse = Vector2.zero;
    ETool currentTool;
    bool canBuild;


    private enum ETool { BUILD, ERASE }

    /// <summary>
    /// Count of active Paralyze calls; nested callers each need their own DeParalyze.
    /// </summary>
    static int paralysises;
    public static bool IsParalyzed { get { return paralysises > 0; } }

    bool isMouseOverUI { get { return EventSystem.current.IsPointerOverGameObject(); } }


    /// <summary>
    /// Steps through the enum in value order, wrapping around and skipping values not allowed. With
    /// three values and the current one at 2, the next candidate is (2+1)%3 = 0. The cast assumes
    /// the enum values run 0 to length-1.
    /// </summary>
    public void SetToNextEnvironment()
    {
        int length = Enum.GetValues(typeof(EEnvironmentType)).Length;

        var type = TrackMaster.trackInfo.environment;
        do
        {
            type = (EEnvironmentType)(((int)type + 1) % length);
        }
        while (!allowedEnvironments.Contains(type));

        TrackMaster.SetEnvironment(type);
    }



    private void Start()
    {
        CreateCursor();
    }

    /// <summary>
    /// Builds a square one ground unit wide, centred on its origin, as two triangles. Its material
    /// is an instantiated copy, so colour changes stay off the library asset.
    /// </summary>
    private void CreateCursor()
    {
        cursorPolygon = new GameObject();
        var renderer = cursorPolygon.AddComponent<MeshRenderer>();
        renderer.material = Instantiate(Game.i.library.cursorMaterial);
        cursorPolygonMaterial = renderer.material;

        var filter = cursorPolygon.AddComponent<MeshFilter>();
        filter.mesh = new Mesh();
        filter.mesh.vertices = new[]
        {
            (Vector3.left+Vector3.forward)*(TrackMaster.GRID_GROUND_UNIT)*0.5f,
            (Vector3.right+Vector3.forward)*(TrackMaster.GRID_GROUND_UNIT)*0.5f,
            (Vector3.right+Vector3.back)*(TrackMaster.GRID_GROUND_UNIT)*0.5f,
            (Vector3.left+Vector3.back)*(TrackMaster.GRID_GROUND_UNIT)*0.5f,
        };
        // The vertices run left-forward, right-forward, right-back, left-back, which is clockwise
        // seen from above, so the quad faces upward.
        filter.mesh.triangles = new[]
        {
            0,1,2,
            2,3,0
        };
    }

    /// <summary>
    /// Plays one destruction sound at the first part's position, so the list must not be empty,
    /// then shrinks every part together. The OrderBy is lazy, so each frame walks the parts in a
    /// fresh random order.
    /// </summary>
    public void AnimateFullReset()
    {
        var list = TrackMaster.allTrackParts;

        SoundPlayer.PlayAtPosition("sfx_trackpart_destroy_" + UnityEngine.Random.Range(1, 4), list[0].transform.position, SoundPlayer.EChannelType.SFX, 0.8f, true);
        StartCoroutine(AnimateTrackPartsDestruction(list.OrderBy(o => UnityEngine.Random.value)));
    }

    void AnimateTrackPartDestruction(TrackPart tp)
    {
        SoundPlayer.PlayAtPosition("sfx_trackpart_destroy_" + UnityEngine.Random.Range(1, 4), tp.transform.position, SoundPlayer.EChannelType.SFX, 0.8f, true);
        StartCoroutine(AnimateTrackPartsDestruction(new[] { tp }));
    }

    /// <summary>
    /// Each frame, every remaining part loses about 2 units of scale per second, plus up to 10%
    /// jitter; at 60 fps a unit-scale part lasts about 30 frames. Once the next step would bring
    /// its x scale to zero or below, the part is removed from the grid and destroyed. Destroyed
    /// objects compare equal to null, so the filter drops them and the loop ends when none are
    /// left.
    /// </summary>
    IEnumerator AnimateTrackPartsDestruction(IEnumerable<TrackPart> trackParts)
    {
        Paralyze();
        TrackMaster.ClearBestFinishTime();

        while (true)
        {
            trackParts = trackParts.Where(o => o != null);
           
            if (trackParts.Count() <= 0) break;

            foreach (var tp in trackParts)
            {
                // Runs on every frame the piercing part is still shrinking, not only once.
                if (tp.sheet.requiresGroundPiercing)
                {
                    TrackMaster.CapUnder(tp.gridPosition.x, tp.gridPosition.y, tp.gridPosition.z);
                }

                Vector3 shrink = Vector3.one * Time.deltaTime * 2 * (1 + UnityEngine.Random.value*0.1f);

                if ((tp.transform.localScale - shrink).x > 0)
                {
                    tp.transform.localScale -= shrink;
                }
                else
                {
                    TrackMaster.RemoveFromGrid(tp.gridPosition);
                    Destroy(tp.gameObject);
                }
            }

            yield return new WaitForEndOfFrame();
        }

        // The track is rechecked only once, after every part is gone, before editing is allowed
        // again.
        TrackMaster.CheckTrackValidity();
        DeParalyze();
    }




    /// <summary>
    /// Each call must be matched by DeParalyze; Update stays inert while the count is above zero.
    /// </summary>
    public static void Paralyze()
    {
        paralysises++;
    }

    public static void DeParalyze()
    {
        paralysises--;
    }



    private void Update()
    {   
        if (!Game.i.isInEditor || IsParalyzed|| isFileBrowserOpen || isPauseMenuOpen)
        {
            HideCursors();
            return;
        }
        if (cursorPolygon == null)
        {
            CreateCursor();
        }

        if (!TrackMaster.IsLoaded()) TrackMaster.Initialize();
        colorKey = Time.time % 1f;

        hasTrackArrival = true;
        if (!TrackMaster.HasTrackArrival())
        {
            hasTrackArrival = false;
        }

        // With no arrival on the track, only the library's starting-line part can be carried, and
        // any other carried part is destroyed.
        if (!hasTrackArrival)
        {
            if (currentCursor != null && !(currentCursor is TrackPartArrival))
            {
                Destroy(currentCursor.gameObject);
                currentCursor = null;
            }

            if (currentCursor == null)
            {
                currentCursor = Instantiate(Game.i.library.startingLineTrackPart.prefab, cursorWorldPosition, Quaternion.identity).GetComponent<TrackPart>();
                currentCursor.sheet = Game.i.library.startingLineTrackPart;
            }
        }
        else if (currentCursor is TrackPartArrival)
        {
            Destroy(currentCursor.gameObject);
            currentCursor = null;
        }

        // Shifts the cursor from the grid cell corner to the centre of the rotated footprint, as
        // the track loader places parts. A 3x1 sheet adds 15 units on X, or on Z at a quarter turn.
        Vector3 sizeOffset = TrackMaster.GetRotatedCompleteSizeOffset(currentCursor == null ? Vector2Int.one : new Vector2Int(currentCursor.sheet.sizeX, currentCursor.sheet.sizeZ), currentCursor == null ? 0 : currentCursor.transform.eulerAngles.y);

        // This is the target before the cursor moves; it is computed again below once the cursor
        // cell may have changed.
        var pos = cursorWorldPosition + sizeOffset;

        if (Vector2.Distance(Input.mousePosition, lastMouse) > 0f)
        {
            canBuild = true;


            if (Physics.Raycast(Camera.main.ScreenPointToRay(Input.mousePosition), out var hit, Mathf.Infinity, trackPartMask.value))
            {
                var newHovered = hit.collider.GetComponent<TrackPart>();
                
                // The cursor can stack on this part only if it is buildable upon, sits below the
                // top two levels, and either allows piercing or the carried part does not need it.
                if (newHovered && newHovered.isPlaced)
                {
                    CurrentHoveredPart = newHovered;
                    if (currentCursor != null && newHovered.sheet.isBuildableUpon)
                    {
                        if (newHovered.gridPosition.y < TrackMaster.GRID_MAX_STACK_HEIGHT - 1)
                        {
                            if ((newHovered.sheet.isPierceable || !currentCursor.sheet.requiresGroundPiercing))
                            {
                                currentHovered = null; //setting hover target to null to allow for one tile & scroll building


                                cursorGridPosition = newHovered.gridPosition + Vector3Int.up;


                                byte range = TrackMaster.GRID_MAX_STACK_HEIGHT;
                                if (currentCursor.sheet.isBuildableUpon)
                                {
                                    range -= 1;
                                }

                                // Climbs past occupied cells until an empty one or the top of the
                                // range. The range shrinks by one for a buildable-upon carried
                                // part. Example: hovering a part at y=1 with y=2 and y=3 filled
                                // puts the cursor at y=4.
                                while (cursorGridPosition.y < range && TrackMaster.GetFromGrid(cursorGridPosition) != null)
                                {
                                    cursorGridPosition += Vector3Int.up;
                                }

                                // Stopping on an empty cell leaves currentHovered null, so the
                                // cell is free. Reaching the range top makes the hovered part
                                // current, which blocks placement.
                                var refToGetTo = cursorGridPosition.y < range ? TrackMaster.GetFromGrid(cursorGridPosition) : newHovered;

                                if (refToGetTo != null)
                                {
                                    currentHovered = refToGetTo;
                                }

                                // Skips the fallback below, which would refuse building on this
                                // part.
                                goto isValid;
                            }
                        }
                    }

                    // Stacking refused, or nothing is carried: the cursor takes the hovered part's
                    // cell. With no carried part, this is how a placed part becomes the pick-up or
                    // erase target.
                    canBuild = false;
                    currentHovered = newHovered;
                    cursorGridPosition = newHovered.gridPosition;
                }
                else
                {
                    currentHovered = null;

                    // Removes the one-cell offset, divides by the ground unit and adds half the
                    // grid size, then rounds; ground hits always give y=0. With a unit of 10 and a
                    // grid 20 wide, x=-35 becomes -3.5+10 = 6.5, which RoundToInt rounds to the
                    // even 6.
                    var worldPos = hit.point - TrackMaster.GetRotatedSizeOffset(Vector2Int.one, 0);
                    var ratioPos = (worldPos / TrackMaster.GRID_GROUND_UNIT) + (new Vector3(TrackMaster.GRID_SIZE_X, 0, TrackMaster.GRID_SIZE_Z) / 2);
                    cursorGridPosition = new Vector3Int(Mathf.RoundToInt(ratioPos.x), 0, Mathf.RoundToInt(ratioPos.z));

                }
            }
        isValid:

            if (currentCursor != null)
            {
                var size = TrackMaster.GetRotatedCompleteGridSize(new Vector2Int(currentCursor.sheet.sizeX, currentCursor.sheet.sizeZ), currentCursor.transform.eulerAngles.y);

                // Only the upper bound is clamped. With a 20-wide grid and a footprint 3 wide, x
                // is capped at 17, covering columns 17 to 19.
                cursorGridPosition = new Vector3Int(Mathf.Min(cursorGridPosition.x, TrackMaster.GRID_SIZE_X - size.x), cursorGridPosition.y, Mathf.Min(cursorGridPosition.z, TrackMaster.GRID_SIZE_Z - size.y));

                //CheckValidity
                for (int x = 0; x < size.x; x++)
                {
                    for (int y = cursorGridPosition.y; y >= 0; y--)
                    {
                        for (int z = 0; z < size.y; z++)
                        {
                            int newX = cursorGridPosition.x + x;
                            int newY = y;
                            int newZ = cursorGridPosition.z + z;

                            if (!TrackMaster.IsInGrid(new Vector3Int(newX, newY, newZ)))
                            {
                                canBuild = false;
                            }
                            else
                            {
                                var cell = TrackMaster.GetFromGrid(new Vector3Int(newX, newY, newZ));

                                var condition = y < cursorGridPosition.y ? (cell != null && cell.sheet.isBuildableUpon) : (cell == null);
                                if (!condition)
                                {
                                    canBuild = false;
                                }
                            }
                        }
                    }
                }
            }

            pos = cursorWorldPosition + sizeOffset;

            lastMouse = Input.mousePosition;
        }

 
        // Carrying anything switches the erase tool back to building.
        if (currentCursor != null)
        {
            currentTool = ETool.BUILD;
        }




        if(currentTool == ETool.ERASE && currentHovered != null && !isMouseOverUI)
        {
            if (Input.GetMouseButtonDown(0))
            {
                // Since the cursor then sits on the hovered part's own cell, this refuses to erase
                // a buildable-upon part that has something in the cell above it.
                if (!currentHovered.sheet.isBuildableUpon || TrackMaster.GetFromGrid(cursorGridPosition + Vector3Int.up) == null)
                {
                    AnimateTrackPartDestruction(currentHovered);
                    currentHovered = null;
                }
                else
                {
                    SoundPlayer.Play("sfx_trackpart_invalid", SoundPlayer.EChannelType.SFX);

                }
            }
        }


        // The same support rule as erasing applies. The taken part leaves the grid, is unplaced
        // and made dynamic, and the jump skips placement so this same click does not drop it
        // again.
        if (currentCursor == null && currentHovered != null)
        {
            if (!currentHovered.sheet.isBuildableUpon || TrackMaster.GetFromGrid(cursorGridPosition + Vector3Int.up) == null)
            { 
                if(
                    !isMouseOverUI && Input.GetMouseButtonDown(0)
                    )
                {
                    currentCursor = currentHovered;
                    SoundPlayer.Play("sfx_trackpart_take", SoundPlayer.EChannelType.SFX);

                    TrackMaster.ClearBestFinishTime();
                    TrackMaster.RemoveFromGrid(cursorGridPosition);

                    currentHovered.isPlaced = false;
                    currentHovered = null;

                    wasCurrentPartTaken = true;
                    canBuild = true;

                    currentCursor.Dynamicize();

                    TrackMaster.CheckTrackValidity();
                    goto hasDecided;
                }
            }
        }




        if (currentCursor != null && !isMouseOverUI && Input.GetMouseButtonDown(1))
        {
            currentCursor.Rotate();
        }
        else if (currentCursor != null && !isMouseOverUI && Input.GetMouseButtonDown(0))
        {
            // Placement needs a free cursor cell (no hovered part) and a passing fit test from the
            // last mouse move.
            if (currentHovered == null && canBuild)
            {
                currentCursor.EndRotation();

                currentCursor.RevertMaterials();
                currentCursor.transform.position = pos;
                Instantiate(Game.i.library.poofEffect, currentCursor.transform).transform.localScale = currentCursor.size + Vector3.up;
                SoundPlayer.Play("sfx_trackpart_land", SoundPlayer.EChannelType.SFX);

                // Making the placed part the hovered one stops a second click from placing onto
                // the same cell until the mouse moves.
                currentHovered = currentCursor;

                var cc = currentCursor;

                // Library parts marked repeatable leave a clone carried; parts lifted off the
                // track never do.
                if (cc.sheet.canBePlacedRepeatedly && !wasCurrentPartTaken)  
                {
                    currentCursor = Instantiate(cc, cc.transform.position, cc.transform.rotation).GetComponent<TrackPart>();
                    currentCursor.sheet = cc.sheet;
                }


                cc.isPlaced = true;
                cc.Staticize();

                TrackMaster.WriteInGrid(cc, cursorGridPosition);
                TrackMaster.ClearBestFinishTime();
                // Every placement gives the track info a fresh random id.
                TrackMaster.trackInfo.id = Guid.NewGuid();

                LowDebug.Log("Wrote in grid " + cc.gridPositions.Count + " positions for " + cc.name + " : " + string.Join(" | ", cc.gridPositions));
                if (!currentCursor.sheet.canBePlacedRepeatedly || wasCurrentPartTaken)
                {
                    currentCursor = null;
                }
                else
                {
                    // A repeatable, buildable-upon part moves the cursor up one level so the next
                    // click stacks on it. With a maximum height of 5, a part placed at y=2 (below
                    // 3) sends the cursor to y=3.
                    if (cc.sheet.isBuildableUpon)
                    {
                        if (cc.gridPosition.y < TrackMaster.GRID_MAX_STACK_HEIGHT - 2)
                        {
                            cursorGridPosition += Vector3Int.up;
                            currentHovered = null;
                        }
                    }
                }

            }
            else // landed in an unauthorized position
            {
                SoundPlayer.Play("sfx_trackpart_invalid", SoundPlayer.EChannelType.SFX);
            }
        }


    hasDecided:

        cursorPolygon.SetActive(true);

        // With nothing carried, the quad marks a free cell. Over a placed part it is hidden and
        // the part itself is tinted instead.
        if (currentCursor == null)
        {
            cursorPolygon.transform.localScale = Vector3.one;

            if (currentHovered == null)
            {
                cursorPolygon.transform.position = pos + Vector3.up * cursorPolygonHeight;
                if(currentTool == ETool.ERASE)
                {
                    cursorPolygonMaterial.SetColor("_Color", cannotPutColor.Evaluate(colorKey));
                }
                else
                {
                    cursorPolygonMaterial.SetColor("_Color", hoverColor.Evaluate(colorKey));
                }
               
            }
            else
            {
                cursorPolygon.SetActive(false);

                // The part is tinted with the refusing colour in erase mode, or when it supports
                // something above and so cannot be taken.
                currentHovered.SetIsSelected(
                    (currentTool == ETool.ERASE || (currentHovered.sheet.isBuildableUpon && TrackMaster.GetFromGrid(cursorGridPosition + Vector3Int.up) != null) ? cannotPutColor : hoverColor).Evaluate(colorKey)
                    );
            }

        }
        else
        {
            cursorPolygon.transform.localScale = currentCursor.size;
            cursorPolygon.transform.rotation = currentCursor.transform.rotation;

            if (currentHovered == null && canBuild)
            {
                cursorPolygonMaterial.SetColor("_Color", selectionColor.Evaluate(colorKey));
                currentCursor.SetIsSelected(selectionColor.Evaluate(colorKey));
            }
            else
            {
                cursorPolygonMaterial.SetColor("_Color", cannotPutColor.Evaluate(colorKey));
                currentCursor.SetIsSelected(cannotPutColor.Evaluate(colorKey));
            }

            // SmoothStep clamps its t to 0 to 1. At 60 fps, t = 20/60, so about a third of the
            // remaining X and Z distance is covered per frame, while Y snaps at once.
            pos = new Vector3(
                Mathf.SmoothStep(currentCursor.transform.position.x, pos.x, cursorLerpSpeed * Time.deltaTime),
                pos.y,
                Mathf.SmoothStep(currentCursor.transform.position.z, pos.z, cursorLerpSpeed * Time.deltaTime));


            cursorPolygon.transform.position = pos + Vector3.up * cursorPolygonHeight;

            // At colorKey 0.25 with animHeight 4, the part is drawn 3 units above its target.
            currentCursor.transform.position = pos + Vector3.up * (1 - colorKey) * animHeight;
        }
    }

    /// <summary>
    /// Hiding also destroys the carried part through ClearCursor.
    /// </summary>
    public void HideCursors()
    {
        if (cursorPolygon == null)
        {
            CreateCursor();
        }

        cursorPolygon.SetActive(false);
        ClearCursor();
    }

    public int? GetCursorID()
    {
        return currentCursor == null ? (int?)null : currentCursor.sheet.id;
    }

    /// <summary>
    /// Asking for the id already carried works as putting it back: the part is destroyed and
    /// nothing is carried. Otherwise a new library part is spawned at the cursor, turned by
    /// TrackMaster.rotation quarter turns.
    /// </summary>
    public void TakeTrackPart(int id)
    {
        wasCurrentPartTaken = false;

        if (currentCursor != null)
        {
            Destroy(currentCursor.gameObject);

            if (id == currentCursor.sheet.id)
            {
                SoundPlayer.Play("sfx_trackpart_putback", SoundPlayer.EChannelType.SFX);
                return;
            }
        }

        SoundPlayer.Play("sfx_trackpart_take", SoundPlayer.EChannelType.SFX);

        var part = Game.i.library.trackParts.Find(o => o.id == id);
        currentCursor = Instantiate(
            part.prefab,
            cursorWorldPosition,
            Quaternion.Euler(0, 90 * TrackMaster.rotation, 0)).GetComponent<TrackPart>();
        currentCursor.sheet = part;
    }

    public void ClearCursor()
    {
        if (currentCursor != null)
        {
            Destroy(currentCursor.gameObject);
        }

        currentCursor = null;
    }

    public void ToggleEraseMode()
    {
        if (currentTool == ETool.ERASE)
        {
            currentTool = ETool.BUILD;
        }else
        {
            currentTool = ETool.ERASE;
        }
    }

    public bool IsErasing() {
        return currentTool is ETool.ERASE;
    }
}
