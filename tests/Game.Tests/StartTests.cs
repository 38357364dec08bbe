/*
 * Starts the game headless and checks what startup leaves behind: files in the player and cache
 * folders, the API address, a log with each expected line, and no errors. The second test builds
 * an options menu from bare UI objects, enters its music volume mode by clicking, then lets frames
 * pass with no input and checks that the volume has not moved.
 */
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class StartTests
{
	[Fact]
	public void GameStartsWithItsFoldersPartsAndFrames()
	{
		using (var game = new GameHarness())
		{
			// The delegate runs on the game object before startup and sets its network component
			// offline.
			game.Start(g => g.GetComponent<MonoNetwork>().forceOffline = true);
			game.Frames(50);

			Assert.True(File.Exists(Path.Combine(game.Player, "My tracks", "CIRCUIT.PNG")));
			Assert.True(File.Exists(Path.Combine(game.Cache, "RUNNING", "HOSTS.XML")));
			Assert.Equal("127.0.0.1", game.Get(() => Game.network.API_ADDR));
			Assert.Equal(0, game.Errors);
			game.Quit();
			// The cache's RUNNING folder exists only while the game runs, so this check must come
			// after Quit.
			Assert.False(Directory.Exists(Path.Combine(game.Cache, "RUNNING")));
			// Each part may appear anywhere in the log; the order is not checked.
			foreach (string part in new[] { "Mod state is VANILLA", "Pubkey is", "Local driver is", "Setting lang to ENGLISH", "Loading SOUND", "Custom content built", "endpoints are: API=127.0.0.1:4080", "Game started", "destroying" })
				Assert.Contains(part, game.Log);
		}
	}

	/// <summary>
	/// Each call makes a new object, so the two sliders and two backgrounds are four distinct
	/// RectTransforms.
	/// </summary>
	static RectTransform Bar() => new GameObject("Bar", typeof(RectTransform)).GetComponent<RectTransform>();

	/// <summary>
	/// The options menu's music volume mode, entered as with the d-pad: the stick left centred keeps the volume.
	/// </summary>
	[Fact]
	public void OptionsMenuKeepsTheMusicVolumeWhileTheStickIsCentred()
	{
		using (var game = new GameHarness())
		{
			game.Start(EditorTests.Offline);
			game.Do(() =>
			{
				Game.options.musicVolume = 0.5f;
				var screen = new GameObject("OptionsMenu", typeof(RectTransform), typeof(Canvas));
				// The screen stays inactive while the component is added, so Unity holds back its
				// Awake until SetActive(true), when the fields below are assigned.
				screen.SetActive(false);
				OptionsMenu menu = screen.AddComponent<OptionsMenu>();
				menu.canvas = screen.GetComponent<Canvas>();
				menu.languagesDropdown = new GameObject("Languages").AddComponent<TMP_Dropdown>();
				(menu.volumeSlider, menu.sfxSlider, menu.volumeBGRect, menu.sfxBGRect) = (Bar(), Bar(), Bar(), Bar());
				(menu.volumeSelectableControl, menu.sfxSelectableControl) = (new GameObject("Music").AddComponent<Button>(), new GameObject("Sfx").AddComponent<Button>());
				menu.hintingToggle = new GameObject("Hints").AddComponent<Toggle>();
				screen.SetActive(true);
				// One frame after activation lets the menu's Start run before Open.
				Editing.Frames(1);
				menu.Open();
				menu.volumeSelectableControl.onClick.Invoke();
				// Fifty frames pass with no axis input; a volume that moved here would come from
				// the centred stick.
				Editing.Frames(50);
			});
			Assert.Equal(0.5f, game.Get(() => Game.options.musicVolume));
		}
	}
}
