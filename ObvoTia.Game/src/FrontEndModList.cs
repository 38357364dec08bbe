/*
 * Shows a yes or no icon for each of four network join and host flags, and goes to the main menu
 * on any key press unless the front end is paralyzed.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UnityEngine.EventSystems;
using DG.Tweening;

public class FrontEndModList : MonoBehaviour
{
	[SerializeField] private Image canJoinVanilla;
	[SerializeField] private Image canHostVanilla;
	[SerializeField] private Image canJoinModded;
	[SerializeField] private Image canHostModded;
	[SerializeField] private Sprite yesIcon;
	[SerializeField] private Sprite noIcon;

    [SerializeField]
    private FrontEnd frontEnd;
    private bool hasInitialized = false;

    private void OnEnable()
	{
        // The icons are set on the first enable only, so later changes to the network flags are
        // not shown on later enables.
        if(hasInitialized)
        {
            return;
        }

		canJoinVanilla.sprite = Game.network.CanJoinVanilla ? yesIcon : noIcon;
		canHostVanilla.sprite = Game.network.CanHostVanilla ? yesIcon : noIcon;
		canJoinModded.sprite = Game.network.CanJoinModded ? yesIcon : noIcon;
		canHostModded.sprite = Game.network.CanHostModded ? yesIcon : noIcon;
        hasInitialized = true;

	}

	void Update()
    {
        if (Input.anyKeyDown)
        {
            if (frontEnd.isParalyzed)
                return;

            frontEnd.GoToMain();
        }
        
    }
}
