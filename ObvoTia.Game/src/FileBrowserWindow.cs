/*
 * Drives a modal track browser that lists track files from local disk or from the online content
 * server, and lets the player save, load or pick one depending on the mode passed to Open. Open
 * resets the panel and calls SwitchToMode, which empties the thumbnail grid and starts
 * FetchTracks. Update watches the disk and network busy flags and, once both settle, rebuilds the
 * grid through a coroutine that reuses pooled thumbnail elements. A thumbnail click calls
 * SelectTrackFile, which fills the preview, pin and best-time widgets; the submit button then
 * saves (possibly uploading), loads into the editor, or sets the party track.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ContentServer.API.Items;
using DG.Tweening;
using TMPro;
using ObvoTia.Shared;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public class FileBrowserWindow : MonoBehaviour
{
   #region references
   [Header("Panels")]
   public Canvas canvas;
   /// <summary>
   /// Shown opposite the code typer canvas: OpenCodePanel hides it and CloseCodePanel shows it
   /// again.
   /// </summary>
   public Canvas trackPanel;
   [Header("Track infos")]
   public TextMeshProUGUI previewTrackName;
   public TextMeshProUGUI previewAuthorName;
   public Image           previewImage;
   public Image           pinImage;
   public Image           wrenchImage;
   public Canvas          bestTimePanel;
   public TextMeshProUGUI bestTimeInfos;
   [Header("Replication models")]
   public GameObject trackListElementExample;
   [Header("Resources")]
   public Sprite saveSprite;
   public Sprite loadSprite;
   public Sprite selectSprite;
   public Sprite removePinSprite;
   public Sprite addPinSprite;
   /// <summary>
   /// Update shows the net sprite while the server request is pending, and the disk sprite during
   /// disk reads and while downloads are being written.
   /// </summary>
   public Sprite diskWaitSprite;
   public Sprite netWaitSprite;
   [Header("Window")]
   public Color          loadColor;
   public Color          saveColor;
   public Color          selectColor;
   public Image          backgroundImage;
   public Button         submitButton;
   public Image          loadingImage;
   public TextMeshProUGUI windowName;
   public List<Image>    imagesToColor;
   public Image          onlineButtonBorder;
   public Image localButtonBorder;
   public RectTransform windowRectTransform;

   [SerializeField]
   private Slider downloadProgressSlider;
   [Header("Controls")]
   public Button         onlineButton;
   public Button         localButton;
   public Button         enterCode;
   public Button         trashButton;
   public Button         pinButton;
   public Button         xCloseButton;
   public TMP_InputField inputField;
   [Header("Environment refs")]
   public FrontEnd             frontEnd;
   public UploadWindow         uploadWindow;
   public FileBrowserCodeTyper codeTyper;
   [Header("Code panel")]
   public TextMeshProUGUI     codeTextMesh;
   public GameObject          codeTextContainer;
   #endregion

   #region editor stuff
   /// <summary>
   /// Null means nothing is selected, and in LOAD or SELECT mode Update then keeps the submit
   /// button disabled. UpdateDisplayedList re-resolves it by track id against the freshly read
   /// Disk.tracks, so it can turn null after a refresh.
   /// </summary>
   public Disk.TrackFile SelectedFile { get; private set; }
   /// <summary>
   /// The file whose image is currently in previewImage; SelectTrackFile skips reloading the
   /// texture when the same file is picked again, and Deselect resets it so the next pick reloads.
   /// </summary>
   private Disk.TrackFile  currentPreview;
   #endregion

   #region utility
   /// <summary>
   /// True from the GetTracks request until its callback runs. The callback then sets
   /// isWritingFromNet until the downloaded tracks are written, so IsNetBusy stays true across both
   /// phases.
   /// </summary>
   private bool isWaitingOnNet;
   private bool isWritingFromNet;
   /// <summary>
   /// Set every busy frame by Update and consumed on the first idle frame, so one rebuild follows
   /// each busy period however long it lasts.
   /// </summary>
   private bool shouldRefreshDisplayedList;
   
   /// <summary>
   /// True while UpdateDisplayedListCoroutine runs; CanSwitchMode refuses a mode switch during that
   /// time.
   /// </summary>
   private bool         isUpdatingDisplay;

   private EOnlineMode onlineMode;
   private EMode       mode;
   
   /// <summary>
   /// Maps each displayed file to its live element. Close pools the elements but leaves the keys in
   /// place; the next Open clears them through SwitchToMode.
   /// </summary>
   private Dictionary<Disk.TrackFile, TrackThumbnailElement> thumbnails = new Dictionary<Disk.TrackFile, TrackThumbnailElement>();
   private Queue<TrackThumbnailElement> thumbnailPool = new Queue<TrackThumbnailElement>();

   /// <summary>
   /// Kept so UpdateDisplayedList can stop a rebuild that is still running before it starts a new
   /// one.
   /// </summary>
   private Coroutine filesDisplayCoroutine;

   /// <summary>
   /// Replaced by every CreateProgressHandler call, so it refers only to the latest handler.
   /// </summary>
   private System.Progress<float> downloadProgress;
   
   public bool IsNet => onlineMode == EOnlineMode.NETWORK;
   public bool IsOpened { get; private set; }
   #endregion

   /// <summary>
   /// Wires every button listener once, so they exist before the first Open, and starts with the
   /// canvas hidden.
   /// </summary>
   private void Awake()
   {
      // Deletes only local files. The listener rechecks !IsNet even though
      // RefreshTrashButtonAvailability already hides the button online. After deletion the list is
      // reread and the preview cleared.
      trashButton.onClick.AddListener(() =>
      {
         if (SelectedFile != null && !IsNet)
         {
            Disk.DestroyTrack(SelectedFile.file.FullName);
            Disk.UpdateTrackList();
            SoundPlayer.Play("sfx_track_reset");
            Deselect();
         }
      });

      // Toggles protection on an online track: the flag is flipped in memory, written into the
      // byte contents, then the old file is deleted and the contents saved again under the track
      // name.
      pinButton.onClick.AddListener(() =>
      {
         if (IsNet && SelectedFile != null)
         {
            SelectedFile.track.isProtected       = !SelectedFile.track.isProtected;
            TrackDecoder.SetTrackProtection(SelectedFile.contents, SelectedFile.track.isProtected);
            Disk.DestroyTrack(SelectedFile.file.FullName);
            Disk.SaveTrack(SelectedFile.track.trackName, SelectedFile.contents, true);
            SoundPlayer.Play("sfx_ui_light_confirm");
            RefreshPinButtonAvailability();
         }
      });
      
      enterCode.onClick.AddListener(() =>
      {
         if (codeTyper.canvas.enabled)
            CloseCodePanel();
         else
            OpenCodePanel();
      });
      
      // The window stays open only when SaveAndUpload returns false, which it does once it has
      // started the asynchronous token check.
      submitButton.onClick.AddListener(() =>
      {
         var mustClose = true;
         if (mode == EMode.SAVE) // save
         {
            mustClose = SaveAndUpload();
         }
         else if (mode == EMode.LOAD) // load
         {
            // Outside the editor the file is handed over for loading when the editor starts;
            // inside it, it is loaded at once.
            if (!Game.i.isInEditor)
            {
               Game.i.StartEditor();
               Game.i.trackToLoadOnEditorStart = SelectedFile;
            }
            else
               Disk.LoadTrack(SelectedFile);
         }
         else if (mode == EMode.SELECT) // select
         {
            Game.party.SetTrack(SelectedFile);
         }
         if (mustClose)
            Close();
      });

      xCloseButton.onClick.AddListener(Close);

      // The checks are repeated because Update refreshes interactable only once per frame.
      onlineButton.onClick.AddListener(() =>
      {
         if (CanGoOnline())
            SwitchToMode(EOnlineMode.NETWORK);
      });
      localButton.onClick.AddListener(() =>
      {
         if (CanGoOffline())
            SwitchToMode(EOnlineMode.DISK);
      });
      
      canvas.enabled = false;
   }
   
   /// <summary>
   /// A second call is ignored. Thumbnails go back to the pool at once, while Deselect and hiding
   /// the canvas wait for the 0.15 s shrink tween to finish.
   /// </summary>
   public void Close()
   {
      if (!IsOpened) return;
      IsOpened = false;
      SoundPlayer.Play("sfx_fileman_close");
      foreach (var thumb in thumbnails.Values.ToArray())
         DisableThumbnail(thumb);
      windowRectTransform.DOScale(0f, 0.15f).OnComplete(() =>
      {
         Deselect();
         canvas.enabled = false;

         // The front-end transition runs only when a FrontEnd is assigned and the player is not in
         // a group.
         if (frontEnd && !Game.party.IsInGroup)
            frontEnd.StartCoroutine(frontEnd.AnimateTransition(FrontEnd.EState.EDITOR));
      });
   }
   
   /// <summary>
   /// Ignored while already open; the window grows from scale 0 to 1 over 0.35 s.
   /// </summary>
   public void Open(EMode mode)
   {
      if (IsOpened) return;
      // mode must be set before SwitchToMode below, because the trash button, the code button and
      // CanGoOnline all read it.
      this.mode = mode;
      IsOpened  = true;
      windowRectTransform.localScale = Vector3.zero;
      windowRectTransform.DOScale(1f, 0.35f);
      canvas.enabled = true;
      SoundPlayer.Play("sfx_fileman_open");
      
      CloseCodePanel();
      previewAuthorName.text = string.Empty;
      previewTrackName.text  = string.Empty;

      // Network is preferred when allowed. In SAVE mode, for example, a track with custom track
      // parts makes CanGoOnline false, so the window opens on disk.
      if (CanGoOnline())
         SwitchToMode(EOnlineMode.NETWORK);
      else
         SwitchToMode(EOnlineMode.DISK);
      
      windowName.text = mode switch
      {
         EMode.SAVE => Localization.Get("file_explorer/SAVE_MODE_TITLE"),
         EMode.LOAD => Localization.Get("file_explorer/LOAD_MODE_TITLE"),
         _          => Localization.Get("file_explorer/PICK_MODE_TITLE"),
      };

      // SAVE uses saveColor, SELECT uses selectColor and LOAD falls through to loadColor; the
      // submit sprite below follows the same mapping.
      foreach (Image io in imagesToColor)
         io.color = mode == EMode.SAVE ? saveColor : mode == EMode.SELECT ? selectColor : loadColor;

      submitButton.image.sprite = mode == EMode.SAVE ? saveSprite : mode == EMode.SELECT ? selectSprite : loadSprite;
      switch (mode)
      {
         case EMode.SAVE:
            inputField.gameObject.SetActive(true);
            // In SAVE mode the name field starts with the current track name, and SaveAndUpload
            // reads it back.
            inputField.text = TrackMaster.trackInfo.trackName;
            break;
         case EMode.LOAD:
         case EMode.SELECT:
            inputField.gameObject.SetActive(false);
            break;
      }
   }
   /// <summary>
   /// Builds a fresh Progress for each request, so the server fetch and the disk write each report
   /// through their own instance into the same slider. Progress raises ProgressChanged through the
   /// synchronization context captured at construction.
   /// </summary>
   private System.Progress<float> CreateProgressHandler()
   {
      downloadProgress = new System.Progress<float>();
      downloadProgress.ProgressChanged += UpdateProgressBar;
      return downloadProgress;
   }

   /// <summary>
   /// Copies the latest reported progress into the slider.
   /// </summary>
   private void UpdateProgressBar(object obj, float progress)
   {
      if (!IsNet || (!isWaitingOnNet && !isWritingFromNet))
      {
         downloadProgressSlider.value = 0;
      }
      downloadProgressSlider.value = progress;
   }

   /// <summary>
   /// Clears the highlight only if the file still has a thumbnail, and frees the preview sprite and
   /// texture through ClearPreview. Submit stays interactable only in SAVE mode until Update
   /// recomputes it.
   /// </summary>
   private void Deselect()
   {
      if (SelectedFile != null && thumbnails.ContainsKey(SelectedFile))
         thumbnails[SelectedFile].isSelected = false;
      ClearPreview();
      codeTextContainer.SetActive(false);
      submitButton.interactable = mode == EMode.SAVE;
      bestTimePanel.enabled     = false;
      wrenchImage.enabled       = false;
      SelectedFile = null;
      currentPreview = null;
   }
   
   /// <summary>
   /// Opening the code panel drops the current selection first, so no preview stays visible behind
   /// it.
   /// </summary>
   private void OpenCodePanel()
   {
      Deselect();
      codeTyper.canvas.enabled = true;
      trackPanel.enabled       = false;
   }
   public void CloseCodePanel()
   {
      codeTyper.canvas.enabled = false;
      trackPanel.enabled       = true;
   }
   /// <summary>
   /// Returns whether the window should close: false only when a non-empty token is sent to
   /// CheckToken, which needs a login, network mode and no custom track parts. The track metadata
   /// is written into TrackMaster.trackInfo before Serialize, so the bytes include it.
   /// </summary>
   private bool SaveAndUpload()
   {
      bool mustExit = true;

      TrackMaster.trackInfo.trackName = inputField.text;
      TrackMaster.trackInfo.author = TrackMaster.playerName;
      TrackMaster.trackInfo.createTime = System.DateTime.Now;
      TrackMaster.trackInfo.isProtected = true;
      TrackMaster.wasTrackSavedOnce = true;

      // FindObjectOfType returns null when no TrackEditor exists, and the empty catch swallows the
      // resulting exception.
      try
      {
         FindObjectOfType<TrackEditor>().HideCursors();
      }
      catch { }

      // Overwrites a file of the same name: it is deleted on disk, or online only when the player
      // is its author. Saving over someone else's online track "Loop" keeps their file.
      if (SelectedFile != null && SelectedFile.track.trackName == TrackMaster.trackInfo.trackName)
      {
         if (SelectedFile.track.author == TrackMaster.playerName || onlineMode == EOnlineMode.DISK)
            Disk.DestroyTrack(SelectedFile.file.FullName);
      }

      var bytes = TrackMaster.Serialize();

      // check if user is allowed to send their track to the content server
      if (Game.network.isLoggedIn && onlineMode == EOnlineMode.NETWORK && !TrackMaster.trackInfo.containsCustomTrackparts)
      {
         // check if local token is OK
         var localPlayer = Game.i.localPlayer;

         // get the content server client
         ContentServerHTTPClient csClient = Game.network.contentServerClient;

         // With an empty token the track is only saved to disk, and mustExit stays true.
         if (localPlayer.token != string.Empty)
         {
            LowDebug.Log("Player token is " + localPlayer.token);
            mustExit = false;
            // A UserItem with a value means the token was accepted and the upload starts;
            // otherwise the track is saved to disk only.
            System.Action<UserItem?> callback
               = userItem =>
               {
                  if (userItem.HasValue)
                  {
                     // It worked!
                     uploadWindow.Show();
                     uploadWindow.isUploading = true;
                     LowDebug.Log("Token OK! Sending the map now (" + bytes.Length + " bytes)");
                     
                     // add the track!
                     Game.network.contentServerClient?.AddTrack(localPlayer.token, 
                           bytes, 
                           (code, errorMsg) =>
                           {
                              // Clearing the flag lets Update enable submit again.
                              uploadWindow.isUploading = false;
                              LowDebug.Log("Map was sent! return is " + code + " - " + errorMsg);
                              // A non-empty code means the upload succeeded: the code is shown and
                              // the online list is fetched and written to disk again. Otherwise
                              // the error text is shown and the track is saved locally.
                              if (code != null && code.Length > 0)
                              {
                                 uploadWindow.SetCode(code);
                                 // let's refetch server tracks
                                 Game.network.contentServerClient?.GetTracks(trackItems =>
                                 {
                                    Disk.WriteTracksFromOnlineAndCallback(trackItems, CreateProgressHandler(), () =>
                                    {
                                       Disk.UpdateTrackList(true);
                                    });
                                 }, CreateProgressHandler());
                              }
                              else
                              {
                                 uploadWindow.SetParagraphText(errorMsg);
                                 Disk.SaveTrack(TrackMaster.trackInfo.trackName, bytes);
                              }
                           }
                     );
                  }
                  else
                  {
                     // Wrong token! Save file on disk and alert user
                     LowDebug.LogWarning("User has an INVALID TOKEN! They should relog.");
                     Disk.SaveTrack(TrackMaster.trackInfo.trackName, bytes);
                  }
               };
            
            // The Steam ID is read only when Steam is enabled and initialized; otherwise the fixed
            // string is sent.
            string steamId = "???";
            if(!Game.i.disableSteam && SteamManager.Initialized)
            {
               steamId = Steamworks.SteamUser.GetSteamID().ToString();
            }
            csClient.CheckToken(localPlayer.token, steamId, callback);
         }
         else
         {
            Disk.SaveTrack(TrackMaster.trackInfo.trackName, bytes);
         }
      }
      else
      {
         Disk.SaveTrack(TrackMaster.trackInfo.trackName, bytes);
      }

      return mustExit;
   }
   /// <summary>
   /// Deselect and VoidDisplayedList run before onlineMode changes. The trash and pin refreshes run
   /// after it, since they read IsNet; FetchTracks comes last.
   /// </summary>
   private void SwitchToMode(EOnlineMode newMode)
   {
      Deselect();
      
      VoidDisplayedList();

      onlineMode = newMode;
      CloseCodePanel();
      RefreshTrashButtonAvailability();
      RefreshPinButtonAvailability();

      // Update repeats this border and code-button switch on every frame while the window is open.
      switch (onlineMode)
      {
         case EOnlineMode.NETWORK:
            onlineButtonBorder.color = Color.white;
            localButtonBorder.color  = new Color(0, 0, 0, 0);
            enterCode.image.enabled  = mode != EMode.SAVE;
            break;
         case EOnlineMode.DISK:
            localButtonBorder.color = Color.white;
            onlineButtonBorder.color  = new Color(0, 0, 0, 0);
            enterCode.image.enabled  = false;
            break;
      }

      FetchTracks();
   }
   
   /// <summary>
   /// The slider and the disk track list are cleared first. Update then sees
   /// Disk.IsUpdatingTrackList or IsNetBusy and rebuilds the grid once both are false.
   /// </summary>
   private void FetchTracks()
   {
      downloadProgressSlider.value = 0;
      LowDebug.Log("Fetching tracks from the file browser...");
      Disk.ClearTrackList();
      if (IsNet)
      {
         isWaitingOnNet = true;
         LowDebug.Log("Getting online tracks...");
         Game.network.contentServerClient?.GetTracks(o =>
         {
            // Both flags flip in the same callback, so IsNetBusy never reads false between the
            // fetch and the write.
            isWaitingOnNet = false;
            isWritingFromNet = true;
            LowDebug.Log("Writing tracks on disk...");
            Disk.WriteTracksFromOnlineAndCallback(o, CreateProgressHandler(), () =>
            {
               isWritingFromNet = false;
               Disk.UpdateTrackList(true);
               LowDebug.Log("Done! Updating tracks from the dl folder.");
            });
         }, CreateProgressHandler());
      }
      else
      {
         Disk.UpdateTrackList();
         LowDebug.Log("Done! Updating tracks locally.");
      }
   }

   /// <summary>
   /// Iterates a copy of the keys, because DisableThumbnail removes each entry from the dictionary
   /// it walks.
   /// </summary>
   private void VoidDisplayedList()
   {
      foreach (var element in new List<Disk.TrackFile>(thumbnails.Keys))
         DisableThumbnail(thumbnails[element], element);
   }

   /// <summary>
   /// Scale zero makes the later DOScale(1) grow the element from nothing. The Contains check keeps
   /// an element from being queued twice, for example after Close pooled it and SwitchToMode pools
   /// it again.
   /// </summary>
   private void DisableThumbnail(TrackThumbnailElement thumb, Disk.TrackFile originalFile = null)
   {
      thumb.rectTransform.localScale = Vector3.zero;
      thumb.gameObject.SetActive(false);
      thumb.button.gameObject.name   = "THUMB_POOLED";
      thumb.isSelected               = false;
      if (!thumbnailPool.Contains(thumb))
         thumbnailPool.Enqueue(thumb);
      
      if(originalFile != null)
         thumbnails.Remove(originalFile);
   }

   /// <summary>
   /// isUpdatingDisplay is reset so the new coroutine is not stopped by its own re-entry guard.
   /// </summary>
   private void UpdateDisplayedList()
   {
      if (SelectedFile != null)
         SelectedFile = Disk.tracks.Find(o => o.track.id == SelectedFile.track.id);
      loadingImage.enabled = false;
      VoidDisplayedList();
      
      if (filesDisplayCoroutine != null || isUpdatingDisplay)
      {
         isUpdatingDisplay = false;
         StopCoroutine(filesDisplayCoroutine);
      }
      filesDisplayCoroutine = StartCoroutine(UpdateDisplayedListCoroutine());
   }

   /// <summary>
   /// Adds one thumbnail per frame. Tracks filtered out in SELECT mode yield no frame, and already
   /// displayed files are skipped.
   /// </summary>
   private IEnumerator UpdateDisplayedListCoroutine()
   {
      // a check just in case this gets called multiple times while running
      if (isUpdatingDisplay) yield break;
      isUpdatingDisplay = true;
      foreach (var file in Disk.tracks.ToArray())
      {
         if(mode != EMode.SELECT || file.track.validity == TrackInfo.EValidity.VALID) // In mode select, we can only select valid tracks
         {
            if (!thumbnails.ContainsKey(file))
            {
               // Pool logic: if there's no instantiated Quad for that element we check if there's one in the pool. Otherwise we make a new one.
               TrackThumbnailElement newElement;
               
               if (thumbnailPool.Count > 0)
               {
                  newElement = thumbnailPool.Dequeue();
               }
               else
               {
                  newElement = Instantiate(trackListElementExample, trackListElementExample.transform.parent)
                     .GetComponent<TrackThumbnailElement>();
                  // onSelect is subscribed only on fresh instances, so a pooled element keeps its
                  // single subscription.
                  newElement.onSelect += SelectTrackFile;
               }

               newElement.SetTrack(file);
               newElement.gameObject.SetActive(true);
               newElement.button.gameObject.name = "THUMB_" + file.file.Name;
      
               newElement.rectTransform.DOScale(1f, 0.15f);
               thumbnails[file] = newElement;
            }
            yield return new WaitForEndOfFrame();
         }
      }
      isUpdatingDisplay = false;
   }

   /// <summary>
   /// In SAVE mode the input takes the picked track's name only for the player's own tracks or disk
   /// tracks; another author's online track leaves the field unchanged.
   /// </summary>
   public void SelectTrackFile(Disk.TrackFile file)
   {
      Deselect();

      SelectedFile = file;
      SoundPlayer.Play("sfx_fileman_select");
      if (mode == EMode.SAVE)
      {
         if (TrackMaster.playerName == SelectedFile.track.author || !IsNet)
         {
            TrackMaster.trackInfo.trackName = SelectedFile.track.trackName;
            inputField.text                 = TrackMaster.trackInfo.trackName;
         }
      }

      // Creates a thumbnail when the file has none yet, the same pool-first way as the rebuild
      // coroutine.
      if (!thumbnails.ContainsKey(SelectedFile))
      {
         // Pool logic: if there's no instantiated Quad for that element we check if there's one in the pool. Otherwise we make a new one.
         TrackThumbnailElement newElement;
         
         if (thumbnailPool.Count > 0)
         {
            newElement = thumbnailPool.Dequeue();
         }
         else
         {
            newElement = Instantiate(trackListElementExample, trackListElementExample.transform.parent)
               .GetComponent<TrackThumbnailElement>();
            newElement.onSelect += SelectTrackFile;
         }

         newElement.SetTrack(SelectedFile);
         newElement.gameObject.SetActive(true);
         newElement.button.gameObject.name = "THUMB_" + SelectedFile.file.Name;
      
         newElement.rectTransform.DOScale(1f, 0.15f);
         thumbnails[SelectedFile] = newElement;
      }
      thumbnails[SelectedFile].isSelected = true;

      previewAuthorName.text = SelectedFile.track.author;
      previewTrackName.text  = SelectedFile.track.trackName;

      // The preview is rebuilt only for a new file. The old sprite and texture are destroyed
      // first, and the new texture is decoded from the file's byte contents with LoadImage.
      if (currentPreview != SelectedFile)
      {
         if (previewImage.sprite != null)
         {
            Destroy(previewImage.sprite.texture);
            Destroy(previewImage.sprite);
            previewImage.color = new Color(0, 0, 0, 0);
         }

         var tex = new Texture2D(TrackPhotographer.TRACK_PREVIEW_SIZE, TrackPhotographer.TRACK_PREVIEW_SIZE);
         tex.LoadImage(SelectedFile.contents);

         // The sprite covers a TRACK_PREVIEW_SIZE square with its pivot at the center.
         previewImage.sprite = Sprite.Create(tex, new Rect(0, 0, TrackPhotographer.TRACK_PREVIEW_SIZE, TrackPhotographer.TRACK_PREVIEW_SIZE), Vector2.one * 0.5f);
         previewImage.color  = Color.white;

         previewImage.rectTransform.localScale = Vector3.zero;
         previewImage.rectTransform.DOScale(1f, 0.25f);

         // The share code is shown only online and only for tracks that have an onlineID.
         if (IsNet && SelectedFile.track.onlineID != null)
         {
            codeTextContainer.SetActive(true);
            codeTextMesh.text = ContentServerHTTPClient.AlphaCodeToDocomoRichText(SelectedFile.track.onlineID);
         }
         else
            codeTextContainer.SetActive(false);
         
         currentPreview = SelectedFile;
      }

      // BestFinishTime is in milliseconds: 83456 becomes a TimeSpan of 1 min 23.456 s before
      // ToFinishTimeString formats it.
      bestTimePanel.enabled = SelectedFile.track.BestScoreHolder != string.Empty;
      if (bestTimePanel.enabled)
      {
         bestTimeInfos.text = SelectedFile.track.BestScoreHolder + '\n' + 
                              System.TimeSpan.FromMilliseconds(SelectedFile.track.BestFinishTime).ToFinishTimeString();
      }
      
      wrenchImage.enabled = SelectedFile.track.containsCustomTrackparts;
      
      RefreshPinButtonAvailability();
   }
   
   
   
    /// <summary>
    /// Recomputes button states every frame while open. Submit by input fires only when the name
    /// field is not focused, so confirming typed text does not trigger a save.
    /// </summary>
    private void Update()
    {
      if (IsOpened)
      {
         downloadProgressSlider.gameObject.SetActive(IsNetBusy());
         onlineButton.interactable = CanGoOnline();
         localButton.interactable = CanGoOffline();
         submitButton.interactable = !uploadWindow.isUploading && (mode == EMode.SAVE || SelectedFile != null);
         
         if(EventSystem.current.currentSelectedGameObject != inputField.gameObject &&
            Input.GetButtonDown("Submit") && submitButton.interactable) // submit
            submitButton.onClick.Invoke();

         // Busy frames show the loading icon and mark the list stale; the first idle frame
         // rebuilds it once.
         if (Disk.IsUpdatingTrackList || IsNetBusy())
         {
            shouldRefreshDisplayedList = true;
            loadingImage.enabled       = true;
            loadingImage.sprite        = isWaitingOnNet ? netWaitSprite : diskWaitSprite;
         }
         else
         {
            if (shouldRefreshDisplayedList)
            {
               UpdateDisplayedList();
               shouldRefreshDisplayedList = false;
            }
         }

         switch (onlineMode)
         {
            case EOnlineMode.NETWORK:
               onlineButtonBorder.color = Color.white;
               localButtonBorder.color  = new Color(0, 0, 0, 0);
               enterCode.image.enabled  = mode != EMode.SAVE;
               break;
            case EOnlineMode.DISK:
               localButtonBorder.color = Color.white;
               onlineButtonBorder.color  = new Color(0, 0, 0, 0);
               enterCode.image.enabled  = false;
               break;
         }
         
         EnsureSelection();
      }
   }
   
   
   
   #region utility
   private void ClearPreview()
   {
      if (previewImage.sprite != null)
      {
         Destroy(previewImage.sprite.texture);
         Destroy(previewImage.sprite);
         previewImage.color = new Color(0, 0, 0, 0);
      }
   }
   /// <summary>
   /// Runs only with a gamepad and only when nothing has focus. Focus goes to the first file in
   /// Disk.tracks order that has a thumbnail. With no thumbnails it goes to the opposite source
   /// button: local when online, online when on disk.
   /// </summary>
   private void EnsureSelection()
   {
      if (!Game.i.hasAtLeastOneGamepad)
         return;
      if (EventSystem.current.currentSelectedGameObject == null)
      {
         if (Disk.IsUpdatingTrackList)
            return;
         if (thumbnails.Count > 0)
         {
            var firstFile = Disk.tracks.Find(o => thumbnails.ContainsKey(o));
            if (firstFile == null)
               return;
            Debug.Log("Setting cursor on " + thumbnails[firstFile].button.gameObject + " (corresponding to " + firstFile.file.Name + ")");
            EventSystem.current.SetSelectedGameObject(thumbnails[firstFile].button.gameObject);
         }
         else if(IsNet)
         {
            EventSystem.current.SetSelectedGameObject(localButton.gameObject);
         }    
         else
         {
            EventSystem.current.SetSelectedGameObject(onlineButton.gameObject);
         }
      }
   }
   /// <summary>
   /// The pin shows only online with a selection, and its sprite offers removal when the track is
   /// already protected.
   /// </summary>
   private void RefreshPinButtonAvailability()
   {
      pinButton.gameObject.SetActive(IsNet && SelectedFile != null);
      if (SelectedFile != null)
      {
         pinImage.sprite = SelectedFile.track.isProtected
            ? removePinSprite
            : addPinSprite;
      }
   }
   /// <summary>
   /// Called only from SwitchToMode, so trash visibility changes only when the source changes:
   /// shown on disk outside SAVE mode.
   /// </summary>
   private void RefreshTrashButtonAvailability()
   {
      trashButton.gameObject.SetActive(!IsNet && mode != EMode.SAVE);
   }

   #region status checks
   /// <summary>
   /// No source switch while a fetch, a disk read or a grid rebuild is running.
   /// </summary>
   private bool CanSwitchMode()
   {
      return !IsNetBusy() && !Disk.IsUpdatingTrackList && !isUpdatingDisplay;
   }

   /// <summary>
   /// Needs a login and an idle browser; SAVE mode also needs a valid track without custom track
   /// parts, the same parts check the upload path in SaveAndUpload applies.
   /// </summary>
   private bool CanGoOnline()
   {
      return (Game.network.isLoggedIn && CanSwitchMode()) && (mode != EMode.SAVE || (TrackMaster.isValid && !TrackMaster.trackInfo.containsCustomTrackparts));
   }

   private bool CanGoOffline()
   {
      return CanSwitchMode();
   }

   /// <summary>
   /// Network flags count only in network mode.
   /// </summary>
   private bool IsNetBusy()
   {
      return IsNet && (isWritingFromNet || isWaitingOnNet);
   }
   #endregion
   #endregion
   #region types
   /// <summary>
   /// SAVE shows the name field, while LOAD and SELECT need a selected file to submit; SELECT also
   /// lists only VALID tracks.
   /// </summary>
   public enum EMode
   {
      SAVE,
      LOAD,
      SELECT
   }
   public enum EOnlineMode
   {
      NETWORK,
      DISK
   }
   #endregion
}
