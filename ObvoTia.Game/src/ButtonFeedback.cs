using UnityEngine;

using UnityEngine.EventSystems;
using UnityEngine.UI;
using DG.Tweening;

/// <summary>
/// Holds an EventTrigger reference but defines no behaviour of its own.
/// </summary>
public class ButtonFeedback : MonoBehaviour {
    public EventTrigger triggers;

    void Start() {

    }

    // Update is called once per frame
    void Update() {

    }
}
