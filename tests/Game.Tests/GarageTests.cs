using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

/// <summary>
/// The car customizer (garage): vehicle (built-in or custom), colours, name and horn, kept in the
/// driver profile for the next start.
/// </summary>
public class GarageTests
{
	[Fact]
	public void CustomizerChoicesAreKeptInTheDriverProfile()
	{
		using (var game = new GameHarness())
		{
			// Three colours, as the vehicle editor offers, and a front tire path key without value (stock tires)
			var car = new ObvoTia.VehicleEditor.CustomVehicleDefinition { Id = "MyCar", ModelPath = "mycar.obj", ColorCount = 3, FrontTiresModelPath = null };
			File.WriteAllText(Path.Combine(game.SoftData, "VEHICLES", "MYCAR.YML"), new SerializerBuilder().WithNamingConvention(PascalCaseNamingConvention.Instance).Build().Serialize(car));
			File.WriteAllText(Path.Combine(game.SoftData, "VEHICLES", "MYCAR.OBJ"), "v 0 0 0\nv 1 0 0\nv 1 1 0\nf 1 2 3\n");
			game.Start(EditorTests.Offline);
			game.Do(Garage.Open);
			game.Do(() =>
			{
				CarCustomizer garage = Garage.customizer;
				garage.publicColorSet1[2].onClick.Invoke();
				garage.publicColorSet2[1].onClick.Invoke();
				garage.nameInput.text = "Ana";
				Game.i.localPlayer.horn = 1;
				garage.hornButton.onClick.Invoke();
				for (int i = 0; i < 2 && Game.i.localPlayer.sheetName != "MyCar"; i++)
				{
					garage.previousCarButton.onClick.Invoke();
					Editing.Frames(60);
				}
				// What the back button saves
				Disk.WriteLocalDriver();
			});
			game.Quit();
			game.Start(EditorTests.Offline);
			Assert.Equal(("MyCar", 2, 1, "Ana", 2), game.Get(() => (Game.i.localPlayer.sheetName, (int)Game.i.localPlayer.colors[0], (int)Game.i.localPlayer.colors[1], Game.i.localPlayer.playerName, (int)Game.i.localPlayer.horn)));
			game.Do(() => Game.i.localPlayer.SpawnCar(isFake: true).SetRandomColor());
		}
	}

	/// <summary>
	/// A saved car name that matches no sheet as written (another case) starts the carousel on its
	/// wrap copy; the next car button goes on from there.
	/// </summary>
	[Fact]
	public void NextCarAfterANameMatchingNoSheet()
	{
		using (var game = new GameHarness())
		{
			game.Start(EditorTests.Offline);
			game.Do(() =>
			{
				Game.i.localPlayer.SetSheetName(Game.i.library.sheets[0].name.ToLower());
				Garage.Open();
				Garage.customizer.nextCarButton.onClick.Invoke();
				Editing.Frames(60);
			});
			Assert.True(game.Get(() => Game.i.library.sheets.Exists(o => o.name == Game.i.localPlayer.sheetName)));
			Assert.Equal(0, game.Errors);
		}
	}
}

/// <summary>
/// Runs in the game's domain: the garage screen as the front end's scene holds it, with blank art.
/// </summary>
public static class Garage
{
	public static CarCustomizer customizer;

	public static T Make<T>(Transform parent) where T : Component
	{
		var o = new GameObject(typeof(T).Name, typeof(RectTransform));
		o.transform.SetParent(parent);
		if (typeof(Selectable).IsAssignableFrom(typeof(T))) o.AddComponent<Image>();
		return o.AddComponent<T>();
	}

	public static void Open()
	{
		var screen = new GameObject("CarCustomizer", typeof(RectTransform));
		screen.SetActive(false);
		Transform t = screen.transform;
		customizer = screen.AddComponent<CarCustomizer>();
		customizer.miniScene = new GameObject("MiniScene").transform;
		(customizer.maxSpeedImage, customizer.accelerationImage, customizer.weightImage, customizer.adherenceImage) = (Make<Image>(t), Make<Image>(t), Make<Image>(t), Make<Image>(t));
		(customizer.carNameText, customizer.pseudonymNotice) = (Make<TextMeshProUGUI>(t), Make<TextMeshProUGUI>(t));
		(customizer.nextCarButton, customizer.previousCarButton, customizer.confirmButton, customizer.backButton, customizer.hornButton) = (Make<Button>(t), Make<Button>(t), Make<Button>(t), Make<Button>(t), Make<Button>(t));
		customizer.publicColorSet1 = Enumerable.Range(0, 4).Select(o => Make<Button>(t)).ToArray();
		customizer.publicColorSet2 = Enumerable.Range(0, 4).Select(o => Make<Button>(t)).ToArray();
		customizer.nameInput = Make<TMP_InputField>(t);
		customizer.miniCamera = new GameObject("MiniCamera").AddComponent<Camera>();
		var horns = new GameObject("Horns", typeof(RectTransform)).transform;
		horns.SetParent(t);
		customizer.gaugeHornIndicatorExample = Make<Image>(horns).gameObject;
		customizer.gaugeHornIndicatorExample.SetActive(false);
		screen.SetActive(true);
		Editing.Frames(2);
	}
}
