/*
 * One entry in the file browser's track list: SetTrack decodes a file's image bytes into a sprite
 * and sets the protection pin and the custom-parts wrench, while Update highlights the entry and
 * raises onSelect when its button becomes the UI's selected object. The element creates its own
 * sprite and texture and destroys them when it is destroyed.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System;

public class TrackThumbnailElement : MonoBehaviour
{
  public FileBrowserWindow browser;
  public Image thumbnail;
  public bool isSelected;
  public Color selectionColor = new Color(1f, 1f, 1f, 0.5f);
  public Image background;
  public Button button;
  public Image pin;
  public Image wrench;
  public RectTransform rectTransform;

  public event Action<Disk.TrackFile> onSelect;

  private bool wasSelected = false;

  private void Update()
  {
    if (isSelected)
    {
      background.color = selectionColor;
      bool before = pin.enabled;
      pin.enabled = file != null && file.track.isProtected && browser.IsNet;
      if (before != pin.enabled)
      {
        thumbnail.rectTransform.Bounce();
      }
    }
    else
    {
      background.color = new Color(0f, 0f, 0f, 0f);
    }

    // wasSelected makes onSelect fire once per selection rather than on every frame the button
    // stays selected; onSelect needs a subscriber, as it is invoked without a null check.
    if (EventSystem.current.currentSelectedGameObject == button.gameObject)
    {
      if (!wasSelected)
      {
        onSelect.Invoke(file);
        wasSelected = true;
      }
    }
    else
    {
      wasSelected = false;
    }
  }

  Disk.TrackFile file;
  public void SetTrack(Disk.TrackFile file)
  {
    if (thumbnail.sprite != null) Destroy(thumbnail.sprite);
    Texture2D texture = new Texture2D(TrackPhotographer.TRACK_THUMBNAIL_SIZE, TrackPhotographer.TRACK_THUMBNAIL_SIZE);
    // LoadImage replaces the texture's starting size with the decoded image's own dimensions.
    texture.LoadImage(file.contents);
    thumbnail.sprite = Sprite.Create(texture, new Rect(0, 0, TrackPhotographer.TRACK_THUMBNAIL_SIZE, TrackPhotographer.TRACK_THUMBNAIL_SIZE), Vector2.one * 0.5f);
    thumbnail.color = Color.white;
    pin.enabled = file != null && file.track.isProtected && browser.IsNet;
    wrench.enabled = file != null && file.track.containsCustomTrackparts;
    this.file = file;
  }

  private void OnDestroy()
  {
    if (thumbnail.sprite == null) return;
    Destroy(thumbnail.sprite.texture);
    Destroy(thumbnail.sprite);
  }
}
