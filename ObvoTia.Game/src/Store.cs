/*
 * Drives the track editor's toolbar: it wires the erase, race, save, load, time-of-day,
 * environment and reset controls to the TrackEditor, TrackMaster and the file browser, and swaps
 * between catalog pages. Start finds the editor and registers the handlers, and Update then
 * mirrors editor and track state into button sprites, colours and interactability every frame. A
 * flag serializes catalog switching, so a fold and unfold sequence runs to completion before
 * another page click is accepted.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Collections;
using System;
using System.Linq;
using UnityEngine.EventSystems;

public class Store : MonoBehaviour
{
  /// <summary>
  /// Cached yield instructions reused by the save-button coroutine, so its loop does not allocate a
  /// new one on each pass.
  /// </summary>
  private WaitForSeconds waitForSaveAnim = new WaitForSeconds(15);
  private WaitForEndOfFrame waitForFrame = new WaitForEndOfFrame();

  [SerializeField] Catalog[] catalogs;
  public Button eraseButton;
  public Sprite deleteSprite;
  public Sprite eraseSprite;
  public Button raceButton;
  public CatalogResetButton resetButton;
  public Button saveButton;
  public Button loadButton;
  public Button switchTODButton;
  public Button switchEnvironmentButton;
  public CanvasGroup parentCanvasGroup;

  public FileBrowserWindow fileBrowserInstance;


  public float itemRotationSpeed = 40.0f;

  public Color validColor = Color.green;
  public Color invalidColor = Color.red;

  public Color selectedCatalogBGColor = Color.Lerp(Color.red, Color.yellow, 0.5f);
  public Color unSelectedCatalogBGColor = Color.gray;

  public TrackEditor Editor { get; private set; }

  private void Start()
  {
    // With a cursor present the button clears the cursor, otherwise it toggles erase mode; the
    // lambda reads Editor at click time, so it sees the value assigned later in Start.
    eraseButton.onClick.AddListener(() =>
    {
      Bounce(eraseButton);

      if (Editor.GetCursorID().HasValue)
      {
        Editor.ClearCursor();
      }
      else
      {
        Editor.ToggleEraseMode();
      }
    });


    raceButton.onClick.AddListener(() =>
    {
      Editor.HideCursors();
      Game.i.TestTrack();

      SoundPlayer.Play("sfx_game_launch", SoundPlayer.EChannelType.SFX);
    });

    saveButton.onClick.AddListener(() =>
    {
      Bounce(saveButton);
      Editor.ClearCursor();
      fileBrowserInstance.Open(FileBrowserWindow.EMode.SAVE);
    });

    loadButton.onClick.AddListener(() =>
    {
      Bounce(loadButton);
      Editor.ClearCursor();
      fileBrowserInstance.Open(FileBrowserWindow.EMode.LOAD);
    });

    switchTODButton.onClick.AddListener(() =>
    {
      SoundPlayer.Play("sfx_store_tod_button", SoundPlayer.EChannelType.SFX, 0.3f);
      Bounce(switchTODButton);
      Editor.ClearCursor();
      // Advances the light setting cyclically, wrapping by the number of time-of-day sprites; with
      // three sprites, setting 2 goes back to 0.
      TrackMaster.SetLightSetting(
          (ObvoTia.Shared.TrackInfo.ELightSettingType)(((int)TrackMaster.lightSetting + 1) % Game.i.library.todSprites.Count)
      );
    });

    switchEnvironmentButton.onClick.AddListener(() =>
    {
      SoundPlayer.Play("sfx_store_environment_button", SoundPlayer.EChannelType.SFX, 0.3f);
      Bounce(switchEnvironmentButton);
      Editor.ClearCursor();
      Editor.SetToNextEnvironment();
    });

    resetButton.onDestructionComplete += () =>
    {
      Editor.AnimateFullReset();
      SoundPlayer.Play("sfx_track_reset", SoundPlayer.EChannelType.SFX);
    };

    Editor = FindObjectOfType<TrackEditor>();

    foreach (var catalog in catalogs)
    {
      // Each lambda captures its own catalog, since foreach gives a fresh loop variable per
      // iteration in C# 5 and later.
      catalog.pageButton.onClick.AddListener(() =>
      {
        UnfoldCatalog(catalog);
      });
      catalog.pageButton.image.color = unSelectedCatalogBGColor;
    }

    StartCoroutine(AnimateSaveButton());

    // The first catalog starts selected, so catalogs must hold at least one entry or this indexing
    // throws.
    currentCatalog = catalogs[0];
    currentCatalog.pageButton.image.color = selectedCatalogBGColor;
  }

  /// <summary>
  /// Jiggles the save button every 15 seconds while the track has unsaved changes; when it is
  /// clean, the loop waits one frame and then the same 15 seconds before checking again.
  /// </summary>
  IEnumerator AnimateSaveButton()
  {
    while (true)
    {
      if (TrackMaster.IsDirty)
      {
        saveButton.image.rectTransform.Jiggle();
      }
      else
      {
        yield return waitForFrame;
      }
      yield return waitForSaveAnim;
    }
  }

  Catalog currentCatalog;
  bool isSwitchingCatalog = false;
  void UnfoldCatalog(Catalog catalog)
  {
    // Clicks are ignored while a switch is in progress or when the requested catalog is already
    // shown.
    if (isSwitchingCatalog) return;

    if (currentCatalog == catalog) return;

    StartCoroutine(SwitchCatalog(catalog));
  }

  /// <summary>
  /// Folds the current page and waits its fold time, then unfolds the new page and waits again;
  /// currentCatalog changes only at the end, so both waits use the outgoing catalog's foldTime.
  /// </summary>
  IEnumerator SwitchCatalog(Catalog catalog)
  {
    isSwitchingCatalog = true;
    catalog.buttonIconImage.rectTransform.Bounce();
    
    SoundPlayer.Play("sfx_ui_navigate");

    currentCatalog.pageButton.image.color = unSelectedCatalogBGColor;
    currentCatalog.Fold();
    yield return new WaitForSeconds(currentCatalog.foldTime);

    catalog.pageButton.image.color = selectedCatalogBGColor;
    catalog.Unfold();
    yield return new WaitForSeconds(currentCatalog.foldTime);

    currentCatalog = catalog;
    isSwitchingCatalog = false;
  }

  private void Update()
  {
    // The whole toolbar stops taking input while either the file browser or the pause menu is
    // open.
    Editor.isFileBrowserOpen = fileBrowserInstance.IsOpened;
    parentCanvasGroup.interactable = !Editor.isFileBrowserOpen && !Editor.isPauseMenuOpen;

    // The erase button shows a delete icon while a cursor exists; otherwise it shows the erase
    // icon, greyed while erase mode is active.
    if (Editor.GetCursorID().HasValue)
    {
      eraseButton.image.sprite = deleteSprite;
    }
    else
    {
      eraseButton.image.sprite = eraseSprite;

      if (Editor.IsErasing())
      {
        eraseButton.image.color = Color.grey;
      }
      else
      {
        eraseButton.image.color = Color.white;
      }
    }

    loadButton.interactable = !TrackEditor.IsParalyzed;
    raceButton.interactable = !TrackEditor.IsParalyzed;
    saveButton.interactable = !TrackEditor.IsParalyzed;

    // The null-conditional leaves the sprite null when no library entry matches the current
    // setting.
    switchTODButton.image.sprite = Game.i.library.todSprites.Find(o => o.type == TrackMaster.lightSetting)?.sprite;
    switchEnvironmentButton.image.sprite = Game.i.library.environmentSprites.Find(o => o.type == TrackMaster.environment)?.sprite;

    raceButton.image.color = TrackMaster.isValid ? validColor : invalidColor;
  }

  private void Bounce(Button button)
  {
    button.image.rectTransform.Bounce();
  }
}
