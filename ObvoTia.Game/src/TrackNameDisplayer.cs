/*
 * Shows the loaded track's name in an input field and writes every edit back to TrackMaster's
 * track info.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
public class TrackNameDisplayer : MonoBehaviour
{
  public TMP_InputField inputField;

  private bool isInit = false;

  private void OnEnable()
  {
    isInit = false;
  }

  private void Start()
  {
    inputField.onValueChanged.AddListener(UpdateTrackInfo);
  }

  private void Update()
  {
    // Copying the loaded name into the field also fires onValueChanged, which writes the same name
    // back.
    if (!isInit && TrackMaster.IsLoaded())
    {
      inputField.text = TrackMaster.trackInfo.trackName;
      isInit = false;
    }
  }

  void UpdateTrackInfo(string str)
  {
    TrackMaster.trackInfo.trackName = str;
  }
}
