using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A tab of the editor palette. It lists the placeable track parts of its category, each as a
/// CatalogItem showing a small copy of the part, and a click on an item hands that part to the
/// editor's cursor.
/// </summary>
public class Catalog : MonoBehaviour
{
    /// <summary>
    /// The tab button that opens this catalog
    /// </summary>
    public Button pageButton;
    /// <summary>
    /// The icon of the tab button
    /// </summary>
    public Image buttonIconImage;
    /// <summary>
    /// The time taken to fold or unfold the page
    /// </summary>
    public float foldTime = 0.25f;
    /// <summary>
    /// The category of the track parts listed here
    /// </summary>
    [SerializeField] private TrackPartSheet.ECategory category;
    /// <summary>
    /// The page holding the items, active while the catalog is unfolded
    /// </summary>
    [SerializeField] private RectTransform page;
    /// <summary>
    /// The item made for each track part
    /// </summary>
    [SerializeField] private CatalogItem itemPrefab;
    /// <summary>
    /// The camera made for each track part, filming it into the item's picture
    /// </summary>
    [SerializeField] private Camera previewCameraPrefab;
    /// <summary>
    /// The width and height of an item's picture
    /// </summary>
    [SerializeField] private int previewSize = 128;

    /// <summary>
    /// The small parts stand far below the play area, each catalog on its own row.
    /// </summary>
    private const float PREVIEW_STAGE_DEPTH = -10000;
    private const float PREVIEW_STAGE_SPACING = 1000;
    /// <summary>
    /// The camera stands this far from the part on each axis, per grid cell of the part's size.
    /// </summary>
    private const float PREVIEW_CAMERA_DISTANCE = 0.8f * TrackMaster.GRID_GROUND_UNIT;
    private const float RESET_ROTATION_SPEED = 5;

    private readonly List<CatalogItem> items = new List<CatalogItem>();

    private void Start()
    {
        TrackEditor editor = Game.i.GetComponent<TrackEditor>();
        Store store = GetComponentInParent<Store>();

        var stage = new GameObject("CATALOG " + category).transform;
        DontDestroyOnLoad(stage.gameObject);

        var sheets = Game.i.library.trackParts.Where(o => o.isAvailableToPlace && o.category == category).ToList();
        for (int i = 0; i < sheets.Count; i++)
        {
            TrackPartSheet sheet = sheets[i];
            Vector3 stagePosition = new Vector3(i * PREVIEW_STAGE_SPACING, PREVIEW_STAGE_DEPTH, (int)category * PREVIEW_STAGE_SPACING);

            TrackPart smallPart = Instantiate(sheet.prefab, stagePosition, Quaternion.identity).GetComponent<TrackPart>();
            smallPart.sheet = sheet;
            smallPart.transform.parent = stage;

            float distance = Mathf.Max(sheet.sizeX, sheet.sizeZ) * PREVIEW_CAMERA_DISTANCE;
            Camera previewCamera = Instantiate(previewCameraPrefab, stagePosition + new Vector3(-distance, distance, -distance), Quaternion.identity);
            previewCamera.transform.parent = stage;
            previewCamera.gameObject.SetActive(true);
            previewCamera.transform.LookAt(smallPart.transform);
            previewCamera.targetTexture = new RenderTexture(previewSize, previewSize, 16);

            // Templates kept inactive in the scene still give working copies.
            CatalogItem item = Instantiate(itemPrefab, page);
            item.gameObject.SetActive(true);
            item.RawCamera = previewCamera;
            item.SmallPart = smallPart;
            item.Editor = editor;
            item.onClick = () => editor.TakeTrackPart(sheet.id);
            item.onHover = () => smallPart.transform.Rotate(Vector3.up * store.itemRotationSpeed * Time.deltaTime);
            item.resetRotation = () => smallPart.transform.rotation = Quaternion.Slerp(smallPart.transform.rotation, Quaternion.identity, RESET_ROTATION_SPEED * Time.deltaTime);
            item.Show();
            items.Add(item);
        }

        // A page that starts folded grows from nothing when it first unfolds.
        if (!page.gameObject.activeSelf)
        {
            page.localScale = Vector3.zero;
            items.ForEach(o => o.Hide());
        }
    }

    /// <summary>
    /// Shrinks the page away in foldTime and stops filming its parts.
    /// </summary>
    public void Fold()
    {
        items.ForEach(o => o.Hide());
        page.DOScale(0f, foldTime).OnComplete(() => page.gameObject.SetActive(false));
    }

    /// <summary>
    /// Brings the page back in foldTime with its pictures.
    /// </summary>
    public void Unfold()
    {
        page.gameObject.SetActive(true);
        items.ForEach(o => o.Show());
        page.DOScale(1f, foldTime);
    }
}
