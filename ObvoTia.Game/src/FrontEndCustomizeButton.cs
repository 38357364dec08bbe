/*
 * Garage button that shows the local player's car. Each time it is enabled, it replaces the
 * preview child with a freshly spawned fake car and re-renders the preview. Clicked outside the
 * menu, it cycles the player to the next car sheet.
 */
using UnityEngine;
using UnityEngine.UI;

public class FrontEndCustomizeButton : FrontEndButton
{
	void Start()
	{
		base.Start();
		button.onClick.AddListener(SwitchCarIfNotInMenu);
	}
	private void OnEnable()
	{
		UpdateVisual();
	}

	public void UpdateVisual()
	{
		if (Game.i.localPlayer == null)
		{
			return;
		}
		if (observedObject.childCount > 0)
		{
			// DestroyImmediate removes the old car at once, so it is gone before the new one is
			// parented; only the first child is removed.
			DestroyImmediate(observedObject.GetChild(0).gameObject);
		}
		var obj = Game.i.localPlayer.SpawnCar(isFake: true).transform;
		obj.parent = observedObject;
		obj.localPosition = Vector3.zero;
		obj.localScale = Vector3.one;
		obj.localEulerAngles = Vector3.zero;
		RenderMiniCamera();
	}

	public void SwitchCarIfNotInMenu()
	{

		if (!Game.i.isInMenu)
		{
			SoundPlayer.Play("sfx_car_switch");
			int i = Game.i.library.sheets.FindIndex(o => o.name == Game.i.localPlayer.sheetName);
			// Example: with 3 sheets and the current one at index 2, (2+1)%3 wraps to 0. An
			// unknown name gives -1, which also selects index 0.
			Game.i.localPlayer.SetSheetName(Game.i.library.sheets[(i + 1) % Game.i.library.sheets.Count].name);
			UpdateVisual();
		}
	}
}
