/*
 * Toggles a track preview overlay in the editor. The preview button paralyzes the track editor,
 * renders a fresh map picture into an image, hides the rotation buttons and tweens in a dimmed
 * backdrop; pressing it again reverses all of this. The rotation buttons turn the editor camera
 * one step either way, but only while no preview is open.
 */
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

public class EditorCameraControls : MonoBehaviour {
    [SerializeField] EditorCamera camera;
    [SerializeField] Button previewCameraButton;
    [SerializeField] Button rotateLeftButton;
    [SerializeField] Button rotateRightButton;
    [SerializeField] Image returnCameraImage;
    [SerializeField] Image previewImage;
    [SerializeField] Image backgroundImage;
    [SerializeField] RectTransform scalableEnsemble;
    public bool IsPreviewing => isPreviewing;
    bool isPreviewing = false;
    int width;
    int height;

    void Awake() {
        // The preview image's rect size, captured once here, sets the size of every rendered
        // picture and sprite.
        width = Mathf.RoundToInt(previewImage.rectTransform.rect.width);
        height = Mathf.RoundToInt(previewImage.rectTransform.rect.height);

        scalableEnsemble.localScale = Vector3.zero;

        // Starts fully transparent and ignoring raycasts, so the hidden backdrop neither shows nor
        // blocks clicks.
        backgroundImage.color = default;
        returnCameraImage.enabled = false;
        backgroundImage.raycastTarget = false;


        previewCameraButton.onClick.AddListener(() => {
            isPreviewing = !isPreviewing;
            if(isPreviewing) {
                TrackEditor.Paralyze();
                // The previous preview's texture and sprite are destroyed before new ones are
                // made, so repeated toggles don't pile them up.
                if (previewImage.sprite) {
                    Destroy(previewImage.sprite.texture);
                    Destroy(previewImage.sprite);
                }
                var previewTexture = new Texture2D(width, height);
                previewTexture.LoadImage(TrackPhotographer.TakePictureOfMap(width, height, TrackPhotographer.EShotType.Modern));
                previewImage.sprite = Sprite.Create(previewTexture, new Rect(0, 0, width, height), Vector2.one * 0.5f);
                
                rotateLeftButton.gameObject.SetActive(false);
                rotateRightButton.gameObject.SetActive(false);

                // Reset to zero so the pop-in tween always starts from nothing.
                scalableEnsemble.localScale = Vector3.zero;
                scalableEnsemble.DOScale(1, 0.3f);
                backgroundImage.DOColor(new Color(0, 0, 0, 0.5f), 0.3f);
                backgroundImage.raycastTarget = true;
                SoundPlayer.Play("sfx_ui_next");
            } else {
                TrackEditor.DeParalyze();
                rotateLeftButton.gameObject.SetActive(true);
                rotateRightButton.gameObject.SetActive(true);
                scalableEnsemble.DOScale(0, 0.3f);
                backgroundImage.DOColor(default, 0.3f);
                backgroundImage.raycastTarget = false;
                SoundPlayer.Play("sfx_ui_previous");
            }
            returnCameraImage.enabled = isPreviewing;

            previewCameraButton.image.rectTransform.Bounce();
        });

        rotateLeftButton.onClick.AddListener(() => {
            // Ignored while previewing, even though the buttons are also hidden then.
            if (isPreviewing) return;
            SoundPlayer.Play("sfx_ui_navigate");
            camera.Rotate(-1);
            rotateLeftButton.image.rectTransform.Bounce();
        });
        rotateRightButton.onClick.AddListener(() => {
            if (isPreviewing) return;
            SoundPlayer.Play("sfx_ui_navigate");
            camera.Rotate(+1);
            rotateRightButton.image.rectTransform.Bounce();
        });
    }
}
