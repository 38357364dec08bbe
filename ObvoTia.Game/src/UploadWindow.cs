/*
 * Modal window for a content upload: while isUploading is true it plays a looping progress
 * animation and hides the close button and both texts; afterwards it shows either a message or a
 * code. Show and Hide toggle the dim overlay and fire the animator's open and close triggers. The
 * close button hides the window and closes the owning file browser one second later.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Collections;

public class UploadWindow : MonoBehaviour
{
  public Slider slider;
  public RectTransform uploadAnimRect;
  public Transform planet;
  public Transform hardDisk;
  public float bigSize = 4;
  public Button button;
  public TextMeshProUGUI paragraph;
  public TextMeshProUGUI codeText;
  public MaskableGraphic dim;
  public bool isUploading = true;
  public Animator animator;
  public FileBrowserWindow fileBrowser;

  private void Start()
  {
    button.onClick.AddListener(() =>
    {
      Hide();
      StartCoroutine(CloseAfterOneSecond());
    });
  }

  private void Update()
  {
    // Each frame everything is first set to the finished state, then overridden while uploading.
    button.gameObject.SetActive(!isUploading);
    uploadAnimRect.localScale = Vector3.zero;
    codeText.gameObject.SetActive(true);
    paragraph.gameObject.SetActive(true);

    if(isUploading)
    {
      uploadAnimRect.localScale = Vector3.one;
      codeText.gameObject.SetActive(false);
      paragraph.gameObject.SetActive(false);

      AnimateUpload();
    }
  }

  public void  Hide()
  {
    dim.enabled = false;
    animator.SetTrigger("CloseWindow");
  }
  
  public void Show()
  {
    dim.enabled = true;
    animator.SetTrigger("OpenWindow");
  }

  void AnimateUpload()
  {
    // The slider sweeps from 0 to 1 every second, and the handle grows to bigSize at mid-sweep and
    // shrinks to zero at both ends; at time 0.25 its scale is 0.5 * bigSize.
    float time = Time.time % 1; 
    slider.value = time;
    slider.handleRect.localScale = ((0.5f - Mathf.Abs(time - 0.5f))*2) * Vector3.one * bigSize;

    hardDisk.Rotate(new Vector3(
      10 * Mathf.Sin(Time.time) * Time.deltaTime, 
      0, 
      10 * Mathf.Sin(Time.time) * Time.deltaTime));

    planet.Rotate(Vector3.up * 20 * Time.deltaTime);
  }

  public void SetParagraphText(string txt)
  {
    // Paragraph and code share the same space, and zero scale hides whichever one is not in use.
    codeText.rectTransform.localScale = Vector3.zero;
    paragraph.rectTransform.localScale = Vector3.one;
    paragraph.text = txt;
  }

  public void SetCode(string code)
  {
    codeText.rectTransform.localScale = Vector3.one;
    paragraph.rectTransform.localScale = Vector3.zero;
    codeText.text = ContentServerHTTPClient.AlphaCodeToDocomoRichText(code);
  }

  IEnumerator CloseAfterOneSecond()
  {
    yield return new WaitForSeconds(1);
    fileBrowser.Close();
  }
}
