using System;
using System.Linq;
using System.Reflection;
using ObvoTia.Example;
using ObvoTia.Shared;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// The track editor from the game's start: parts taken from the palette, turned and put down with
/// the mouse buttons, moved, erased; validity, environment and light; save and reload.
/// </summary>
public class EditorTests
{
	public static readonly Action<Game> Offline = g => g.GetComponent<MonoNetwork>().forceOffline = true;

	[Fact]
	public void CircuitFromThePaletteIsValidAndReloadsInPlace()
	{
		using (var game = new GameHarness())
		{
			game.Start(Offline);
			game.Do(Editing.Open);
			game.Do(Editing.BuildCircuit, Gameplay.ROAD);
			Assert.Equal((true, 6, 3), game.Get(() => (TrackMaster.isValid, TrackMaster.trackLayout.Length, Game.race.laps)));
			game.Do(() => { Game.i.GetComponent<TrackEditor>().SetToNextEnvironment(); TrackMaster.SetLightSetting(TrackInfo.ELightSettingType.NIGHT); });
			string parts = game.Get(Editing.Parts);

			int cameras = game.Get(() => UnityEngine.Object.FindObjectsOfType<Camera>().Length);
			byte[] file = game.Get(() => TrackMaster.Serialize());
			Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }, file.Take(8));
			// The camera that took the track's picture is gone after it
			game.Frames(1);
			Assert.Equal(cameras, game.Get(() => UnityEngine.Object.FindObjectsOfType<Camera>().Length));
			TrackInfo info = TrackDecoder.ParseHeaders(file);
			Assert.Equal((TrackInfo.EEnvironmentType.Desert, TrackInfo.ELightSettingType.NIGHT, TrackInfo.EValidity.VALID), (info.environment, info.lightSetting, info.validity));

			game.Do(f => TrackMaster.LoadFrom(f), file);
			Assert.Equal(parts, game.Get(Editing.Parts));
			Assert.Equal((true, TrackInfo.EEnvironmentType.Desert), game.Get(() => (TrackMaster.isValid, TrackMaster.environment)));
			Assert.Equal(0, game.Errors);
		}
	}

	[Fact]
	public void RotatedWideAndStackedPartsStayInPlaceAfterReload()
	{
		using (var game = new GameHarness())
		{
			game.Start(Offline);
			game.Do(Editing.Open);
			game.Do(() =>
			{
				Editing.Place(0, 0, 0, 0);
				var sizes = new[] { new Vector2Int(2, 1), new Vector2Int(3, 1), new Vector2Int(2, 3) };
				for (int i = 0; i < sizes.Length; i++)
				{
					TrackPartSheet sheet = ScriptableObject.CreateInstance<TrackPartSheet>();
					(sheet.id, sheet.name, sheet.sizeX, sheet.sizeZ) = ((byte)(100 + i), "WIDE" + i, sizes[i].x, sizes[i].y);
					sheet.prefab = Game.i.library.trackParts.Find(o => o.id == Gameplay.BLOCK).prefab;
					sheet.connectionRotationPivotPerRotationIndex = new Vector2[0];
					Game.i.library.trackParts.Add(sheet);
					Editing.Place(sheet.id, 1 + 4 * i, 2, 1);
					Editing.Place(sheet.id, 1 + 4 * i, 8, 3);
				}
				// At a quarter turn the 3x1 part takes one column: it fits on the last one
				Editing.Place(101, 15, 12, 1);
				// A road on a block stands one level up; with nothing under it, it is refused
				Editing.Place(Gameplay.BLOCK, 10, 12, 0);
				Editing.Place(Gameplay.ROAD, 10, 12, 0, 1);
				Editing.Place(Gameplay.ROAD, 12, 12, 0, 1);
			});
			Assert.Equal(("WIDE1", 4f, true), game.Get(() => (Editing.At(15, 12).sheet.name, Editing.At(10, 12, 1).transform.position.y, Editing.At(12, 12, 1) == null)));
			// A part stands on the centre of the cells it takes: 2x1 at a quarter turn takes 1x2 cells
			Assert.Equal(TrackMaster.GridToWorldPosition(new Vector3Int(1, 0, 2)) + new Vector3(5, 0, 10), game.Get(() => Editing.At(1, 2).transform.position));
			string parts = game.Get(Editing.Parts);
			Assert.Equal(10, parts.Split(';').Length);
			game.Do(() => TrackMaster.LoadFrom(TrackMaster.Serialize()));
			Assert.Equal(parts, game.Get(Editing.Parts));
		}
	}

	[Fact]
	public void WidePierceablePartsCanBePiercedUnderEachCellUpToTheTopLevel()
	{
		using (var game = new GameHarness())
		{
			game.Start(Offline);
			game.Do(Editing.Open);
			game.Do(() =>
			{
				Editing.Place(0, 0, 0, 0);
				GameObject block = Game.i.library.trackParts.Find(o => o.id == Gameplay.BLOCK).prefab;
				TrackPartSheet sheet = ScriptableObject.CreateInstance<TrackPartSheet>();
				(sheet.id, sheet.name, sheet.sizeX, sheet.sizeZ, sheet.isPierceable, sheet.isBuildableUpon) = (110, "PIERCEABLE", 2, 1, true, true);
				sheet.prefab = UnityEngine.Object.Instantiate(block, block.transform.parent);
				PierceableBlock top = UnityEngine.Object.Instantiate(Game.i.library.groundUnit, sheet.prefab.transform);
				top.GetComponent<MeshRenderer>().sharedMaterial = Game.i.library.trackPartMaterial;
				sheet.prefab.GetComponent<TrackPart>().pierceableBlock = top;
				sheet.connectionRotationPivotPerRotationIndex = new Vector2[0];
				Game.i.library.trackParts.Add(sheet);
				// A 2x1 pierceable part takes both its cells; a stack of them reaches the top level
				Editing.Place(sheet.id, 3, 8, 0);
				for (int y = 0; y < TrackMaster.GRID_MAX_STACK_HEIGHT; y++)
				{
					Editing.Place(sheet.id, 10, 8, 0, y);
				}
			});
			// The start line, one part at (3, 8) and four stacked at (10, 8)
			Assert.Equal((true, 6u), game.Get(() => (TrackMaster.CanPierceUnder(4, 1, 8), TrackMaster.trackPartsCount)));
			Assert.Equal(0, game.Errors);
		}
	}

	[Fact]
	public void PartsLeadOnDownAGapAtTheHighEdgeAndThroughFloatDrift()
	{
		using (var game = new GameHarness())
		{
			game.Start(Offline);
			game.Do(Editing.Open);
			game.Do(() =>
			{
				Editing.Place(0, 0, 0, 0);
				// Roads heading -x: one on a block at the last column, the next one down and a cell further
				Editing.Place(Gameplay.BLOCK, 15, 8, 0);
				Editing.Place(Gameplay.ROAD, 15, 8, 3, 1);
				Editing.Place(Gameplay.ROAD, 13, 8, 3);
				Editing.Place(Gameplay.ROAD, 8, 3, 3);
				Editing.Place(Gameplay.ROAD, 7, 3, 3);
				// Float drift leaves three quarter turns a little under 270 degrees
				Editing.At(7, 3).transform.eulerAngles = new Vector3(0, 269.9999f, 0);
			});
			Assert.Equal((true, true), game.Get(() =>
			{
				bool Leads(TrackPart from, TrackPart to) { from.UpdateConnections(); return from.GetNext(new Vector2Int(-1, 0))?.destination == to; }
				return (Leads(Editing.At(15, 8, 1), Editing.At(13, 8)), Leads(Editing.At(8, 3), Editing.At(7, 3)));
			}));
		}
	}

	[Fact]
	public void ClicksReachTheTrackPastASelectedButtonButNotThroughAPanel()
	{
		using (var game = new GameHarness())
		{
			game.Start(Offline);
			game.Do(Editing.Open);
			Assert.Equal(("START", true), game.Get(() =>
			{
				// The palette's button stays selected after its click
				EventSystem.current.SetSelectedGameObject(UnityEngine.Object.FindObjectsOfType<CatalogItem>()[0].gameObject);
				Editing.Place(0, 4, 5, 0);
				var panel = new GameObject("Panel", typeof(RectTransform), typeof(Image));
				panel.transform.SetParent(new GameObject("Canvas", typeof(Canvas)).transform);
				panel.GetComponent<RectTransform>().sizeDelta = new Vector2(100000, 100);
				Editing.Place(Gameplay.ROAD, 4, 6, 0);
				return (Editing.At(4, 5)?.sheet.name, Editing.At(4, 6) == null);
			}));
		}
	}

	[Fact]
	public void MemoryTrackThatFailsToLoadIsNotLoadedAgainOnTheNextScene()
	{
		using (var game = new GameHarness())
		{
			game.Start(Offline);
			Func<string> frame = () => { try { Editing.Frames(1); return ""; } catch (Exception e) { return e.GetType().Name; } };
			game.Do(() =>
			{
				Game.network.downloadedMemoryTrack = new Disk.TrackFile { contents = new byte[16] };
				TrackMaster.LaunchFromMemory();
			});
			Assert.NotEqual("", game.Get(frame));
			game.Do(() => SceneManager.LoadSceneAsync("MENU"));
			Assert.Equal("", game.Get(frame));
		}
	}

	[Fact]
	public void MovedAndErasedPartsLeaveAGapWhereTheNextPartIsMissing()
	{
		using (var game = new GameHarness())
		{
			game.Start(Offline);
			game.Do(Editing.Open);
			game.Do(Editing.BuildCircuit, Gameplay.ROAD);

			// The road is picked up and put down elsewhere, then back
			game.Do(() => { Editing.Point(new Vector3Int(5, 0, 5), Editing.At(5, 5)); Editing.Click(0); Editing.Place(0, 7, 7, 0); });
			Assert.Equal(("ROAD", false, new Vector3Int(5, 0, 5)), game.Get(() => (Editing.At(7, 7).sheet.name, TrackMaster.isValid, TrackMaster.nextMissingTrackPartPosition.Value)));
			game.Do(() => { Editing.Point(new Vector3Int(7, 0, 7), Editing.At(7, 7)); Editing.Click(0); Editing.Place(0, 5, 5, 0); });
			Assert.True(game.Get(() => TrackMaster.isValid));

			game.Do(() =>
			{
				Game.i.GetComponent<TrackEditor>().ToggleEraseMode();
				Editing.Point(new Vector3Int(4, 0, 6), Editing.At(4, 6));
				Editing.Click(0);
			});
			game.Frames(60);
			Assert.Equal((true, false, new Vector3Int(4, 0, 6)), game.Get(() => (Editing.At(4, 6) == null, TrackMaster.isValid, TrackMaster.nextMissingTrackPartPosition.Value)));

			game.Do(() => Game.i.GetComponent<TrackEditor>().AnimateFullReset());
			game.Frames(60);
			Assert.Equal(0, game.Get(() => TrackMaster.allTrackParts.Count));
			Assert.Equal(0, game.Errors);
		}
	}

	static Disk.TrackFile picked;

	/// <summary>
	/// The file browser in load mode: submit does nothing until a track is picked; another track is
	/// picked while a refresh of the list has not yet built the first one's thumbnail, and it loads.
	/// </summary>
	[Fact]
	public void BrowserLoadsOnlyAPickedTrack()
	{
		using (var game = new GameHarness())
		{
			game.Start(Offline);
			game.Do(Editing.Open);
			game.Do(() =>
			{
				foreach (string name in new[] { "NORTH", "SOUTH" })
				{
					(TrackMaster.trackInfo.trackName, TrackMaster.trackInfo.id) = (name, Guid.NewGuid());
					Disk.SaveTrack(name, TrackMaster.Serialize());
				}
				OnlineScene.MakeBrowser();
				OnlineScene.browser.Open(FileBrowserWindow.EMode.LOAD);
			});
			game.Until(() => !Disk.IsUpdatingTrackList && Disk.tracks.Count == 3);
			game.Frames(10);
			game.Do(() => OnlineScene.Click(OnlineScene.browser.submitButton));
			Assert.True(game.Get(() => OnlineScene.browser.IsOpened));

			game.Do(() =>
			{
				picked = Disk.tracks[2];
				OnlineScene.browser.SelectTrackFile(picked);
				// The track list is updated while the window is open, and a frame sees it running
				lock (Disk.tracks)
				{
					Disk.UpdateTrackList();
					while (!Disk.IsUpdatingTrackList) System.Threading.Thread.Sleep(1);
					Editing.Frames(1);
				}
			});
			game.Until(() => OnlineScene.browser.SelectedFile != picked);
			game.Do(() => OnlineScene.browser.SelectTrackFile(Disk.tracks[0]));
			game.Frames(1);
			game.Do(() => OnlineScene.Click(OnlineScene.browser.submitButton));
			Assert.Equal(game.Get(() => Disk.tracks[0].track.trackName), game.Get(() => TrackMaster.trackInfo.trackName));
			Assert.Equal(0, game.Errors);
		}
	}

	[Fact]
	public void UnknownPartInAnOldTrackIsReportedAsUnknown()
	{
		using (var game = new GameHarness())
		{
			game.Start(Offline);
			game.Do(Editing.Open);
			string thrown = game.Get(() =>
			{
				SerializationReadyTrack track = TrackDecoder.DeserializeTrack(TrackMaster.Serialize());
				track.trackInfo.version = 6;
				track.trackElements.Add(new TrackElement(99, 0, 0, 0, 0));
				try { TrackMaster.LoadFrom(TrackDecoder.SerializeTrack(TrackPhotographer.TakePictureOfMap(), track)); }
				catch (Exception e) { return e.GetType().Name; }
				return "";
			});
			Assert.Equal(nameof(TrackMaster.UnknownTrackPartException), thrown);
		}
	}
}

/// <summary>
/// Runs in the game's domain: the editor's scene, and the mouse on its grid. The engine stand-in
/// picks nothing under the pointer, so the cell and the hovered part are set as its picking would.
/// </summary>
public static class Editing
{
	static int mouse;
	static TrackEditor Editor => Game.i.GetComponent<TrackEditor>();
	static FieldInfo Field(string name) => typeof(TrackEditor).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);

	public static void Frames(int count) => Engine.Run(count, realTime: false);

	static void Set(object target, string field, object value) => target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);

	/// <summary>
	/// The editor's scene: its camera, the event system, and the palette's page of track parts.
	/// </summary>
	public static void Open()
	{
		Game.i.StartEditor();
		Frames(2);
		new GameObject("EditorCamera").AddComponent<Camera>().tag = "MainCamera";
		new GameObject("EventSystem").AddComponent<EventSystem>();
		var templates = new GameObject("Templates");
		templates.SetActive(false);
		var item = new GameObject("Item", typeof(RectTransform), typeof(Button), typeof(EventTrigger), typeof(RawImage));
		item.transform.SetParent(templates.transform);
		CatalogItem catalogItem = item.AddComponent<CatalogItem>();
		Set(catalogItem, "button", item.GetComponent<Button>());
		Set(catalogItem, "eventTrigger", item.GetComponent<EventTrigger>());
		Set(catalogItem, "image", item.GetComponent<RawImage>());
		var camera = new GameObject("PreviewCamera", typeof(Camera));
		camera.transform.SetParent(templates.transform);
		Catalog catalog = new GameObject("Catalog").AddComponent<Catalog>();
		Set(catalog, "page", new GameObject("Page", typeof(RectTransform)).GetComponent<RectTransform>());
		Set(catalog, "itemPrefab", catalogItem);
		Set(catalog, "previewCameraPrefab", camera.GetComponent<Camera>());
		Frames(2);
	}

	/// <summary>
	/// A click on the part's item in the palette; parts that it does not offer are taken as it would.
	/// </summary>
	static void Take(byte id)
	{
		CatalogItem item = UnityEngine.Object.FindObjectsOfType<CatalogItem>().FirstOrDefault(o => o.SmallPart.sheet.id == id);
		if (item) item.GetComponent<Button>().onClick.Invoke();
		else Editor.TakeTrackPart(id);
	}

	public static void Click(int button)
	{
		Input.mousePosition = new Vector3(++mouse, 0, 0);
		Input.SetMouseButton(button, true);
		Frames(1);
		Input.SetMouseButton(button, false);
		Frames(1);
	}

	public static void Point(Vector3Int cell, TrackPart hovered = null)
	{
		Field("cursorGridPosition").SetValue(Editor, cell);
		Field("currentHovered").SetValue(Editor, hovered);
	}

	/// <summary>
	/// Takes the part from the palette (id 0: keeps the held one), turns it with the right button, puts it down with the left one.
	/// </summary>
	public static void Place(byte id, int x, int z, int quarterTurns, int y = 0)
	{
		if (id != 0 && Editor.GetCursorID() != id) Take(id);
		Frames(1);
		var cursor = (TrackPart)Field("currentCursor").GetValue(Editor);
		while (cursor.GetRotationIndex() != quarterTurns)
		{
			Click(1);
			Frames(30);
		}
		Point(new Vector3Int(x, y, z));
		Click(0);
	}

	public static TrackPart At(int x, int z, int y = 0) => TrackMaster.GetFromGrid(new Vector3Int(x, y, z));

	/// <summary>
	/// The start line at (4, 5) heading +z, four turns around it and a road (or a road with a power-up) at (5, 5).
	/// </summary>
	public static void BuildCircuit(byte road)
	{
		Place(0, 4, 5, 0);
		Place(Gameplay.TURN, 4, 6, 0);
		Place(Gameplay.TURN, 5, 6, 1);
		Place(road, 5, 5, 0);
		Place(Gameplay.TURN, 5, 4, 2);
		Place(Gameplay.TURN, 4, 4, 3);
		Editor.ClearCursor();
		Frames(2);
	}

	public static string Parts() => string.Join(";", TrackMaster.allTrackParts
		.Select(o => o.sheet.name + o.gridPosition + o.transform.position + o.GetRotationIndex()).OrderBy(o => o));
}
