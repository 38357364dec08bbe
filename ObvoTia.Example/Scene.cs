using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ObvoTia.Shared;
using UnityEngine;

namespace ObvoTia.Example
{
	/// <summary>
	/// What the first scene gives to the game: the Kickstarter, whose game prefab holds Game first, then
	/// the components that the game's code finds on the Game object, with the library that the
	/// inspector fills. Prefabs are kept under an inactive object that outlives scene loads, as assets
	/// are. The art is blank.
	/// </summary>
	public static class Scene
	{
		/// <summary>
		/// inspector: settings that the game prefab's inspector may hold (debug flags, offline...), applied before the game starts.
		/// </summary>
		public static void Load(Action<Game> inspector = null)
		{
			// UnityMainThreadDispatcher.Instance() may first be called from a worker thread, where no object can be made
			new GameObject("UnityMainThreadDispatcher").AddComponent<UnityMainThreadDispatcher>();

			var prefabs = new GameObject("PREFABS");
			prefabs.SetActive(false);
			UnityEngine.Object.DontDestroyOnLoad(prefabs);
			Transform holder = prefabs.transform;

			GameObject game = Prefab(holder, "Game", typeof(Game), typeof(MonoNetwork), typeof(Party), typeof(Race),
				typeof(TrackEditor), typeof(Jukebox), typeof(SteamManager), typeof(SteamCommunication));
			game.GetComponent<MonoNetwork>().networkSettings = ScriptableObject.CreateInstance<NetworkSettings>();
			TrackEditor editor = game.GetComponent<TrackEditor>();
			Set(editor, "allowedEnvironments", Enum.GetValues(typeof(TrackInfo.EEnvironmentType)).Cast<TrackInfo.EEnvironmentType>().ToList());
			editor.trackPartMask = LayerMask.GetMask("TrackPart");
			editor.selectionColor = editor.cannotPutColor = editor.hoverColor = new Gradient();
			FillLibrary(game.GetComponent<Game>().library, holder);
			inspector?.Invoke(game.GetComponent<Game>());

			var kickstarter = new GameObject("Kickstarter");
			kickstarter.SetActive(false);
			kickstarter.AddComponent<Kickstarter>().game = game;
			kickstarter.SetActive(true);
		}

		static void FillLibrary(Library library, Transform holder)
		{
			library.driver = Prefab(holder, "Driver", typeof(Driver));
			library.gameCamera = Prefab(holder, "GameCamera", typeof(Camera));
			library.screenshotPaparazzi = Prefab(holder, "Paparazzi", typeof(Camera));

			library.colorableVehicleMaterial = NewMaterial();
			library.ghostVehicleMaterial = NewMaterial();
			library.pickablePowerUpMaterial = NewMaterial();
			library.cursorMaterial = NewMaterial();
			library.nullMaterial = NewMaterial();
			library.trackPartMaterial = NewMaterial();

			library.customVehicleTemplate = VehicleTemplate(holder);
			var standard = ScriptableObject.CreateInstance<VehicleSheet>();
			standard.name = "STANDARD";
			standard.colors = Disk.MAX_COLOR_COUNT;
			standard.vehiclePrefab = library.customVehicleTemplate.gameObject;
			library.sheets.Add(standard);
			library.hornCount = 3;

			foreach (TrackInfo.EEnvironmentType type in Enum.GetValues(typeof(TrackInfo.EEnvironmentType)))
				library.environmentSprites.Add(new Library.EEnvironmentSprite { type = type, sprite = BlankSprite() });
			foreach (TrackInfo.ELightSettingType type in Enum.GetValues(typeof(TrackInfo.ELightSettingType)))
				library.todSprites.Add(new Library.ETODSprite { type = type, sprite = BlankSprite() });
			foreach (PowerUp.EType type in new[] { PowerUp.EType.ROCKET, PowerUp.EType.ELECTRIC, PowerUp.EType.OIL, PowerUp.EType.ICE })
				library.powerUpInfos.Add(new Library.PowerUpInfo { type = type, color = Color.white, mesh = Prefab(holder, type.ToString()) });
			library.pickablePowerUp = Prefab(holder, "PickablePowerUp", typeof(BoxCollider), typeof(PickablePowerUp));

			library.poofEffect = Prefab(holder, "Poof");
			library.destructionEffect = Prefab(holder, "Destruction");
			library.carHitEffect = Prefab(holder, "CarHit");

			library.piercedBlock = new Mesh();
			library.groundUnit = Prefab(holder, "GroundUnit", typeof(BoxCollider), typeof(PierceableBlock)).GetComponent<PierceableBlock>();

			// The stock tracks (made with the game's editor), written into "My tracks" while it is empty
			library.baseTracks = Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BaseTracks"), "*.PNG")
				.Select(file => new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileNameWithoutExtension(file) }).ToArray();
			library.pakHelper = new TextAsset(new byte[0]) { name = "PAKHELPER" };
			Gameplay.Fill(library, holder);
		}

		/// <summary>
		/// The car that custom vehicles are built on, and the blank built-in one: body, tires, hover
		/// points and headlights as VehicleBuilderReferences and Vehicle point at them.
		/// </summary>
		static VehicleBuilderReferences VehicleTemplate(Transform holder)
		{
			GameObject car = Prefab(holder, "Vehicle", typeof(Rigidbody), typeof(BoxCollider), typeof(Gravity), typeof(Vehicle), typeof(VehicleBuilderReferences));
			var references = car.GetComponent<VehicleBuilderReferences>();
			var vehicle = car.GetComponent<Vehicle>();
			Transform visuals = Child(car.transform, "VISUALS");
			references.body = Child(visuals, "BODY");
			references.frontTires = new[] { Child(visuals, "TIRE_FL"), Child(visuals, "TIRE_FR") };
			references.rearTires = new[] { Child(visuals, "TIRE_RL"), Child(visuals, "TIRE_RR") };
			references.frontHoverPoints = new[] { Child(car.transform, "HOVER_FL"), Child(car.transform, "HOVER_FR") };
			references.rearHoverPoints = new[] { Child(car.transform, "HOVER_RL"), Child(car.transform, "HOVER_RR") };
			references.headlights = Child(visuals, "HEADLIGHTS");
			Light[] headlights = { Child(references.headlights, "L").gameObject.AddComponent<Light>(), Child(references.headlights, "R").gameObject.AddComponent<Light>() };

			vehicle.visuals = visuals.gameObject;
			vehicle.tires = references.frontTires.Concat(references.rearTires).ToArray();
			vehicle.directionalTires = references.frontTires;
			vehicle.hoverPoints = references.frontHoverPoints.Concat(references.rearHoverPoints).ToArray();
			vehicle.renderers = new Renderer[0];
			vehicle.trails = new TrailRenderer[0];
			vehicle.shuriken = Child(car.transform, "SMOKE").gameObject.AddComponent<ParticleSystem>();
			vehicle.powerUpVisuals = Child(car.transform, "POWERUP").gameObject;
			vehicle.biggestCollider = car.GetComponent<BoxCollider>();
			vehicle.groundLayerMask = LayerMask.GetMask("TrackPart", "BaseLevel");
			Set(vehicle, "headLights", headlights);
			Set(vehicle, "gravity", car.GetComponent<Gravity>());
			return references;
		}

		internal static GameObject Prefab(Transform holder, string name, params Type[] components)
		{
			var prefab = new GameObject(name);
			prefab.transform.SetParent(holder, false);
			foreach (Type type in components) prefab.AddComponent(type);
			return prefab;
		}

		internal static Transform Child(Transform parent, string name)
		{
			var child = new GameObject(name).transform;
			child.SetParent(parent, false);
			return child;
		}

		static Material NewMaterial() => new Material(Shader.Find("Standard"));

		static Sprite BlankSprite() => Sprite.Create(new Texture2D(1, 1), new Rect(0, 0, 1, 1), Vector2.one * .5f);

		// The inspector sets private serialized fields
		internal static void Set(object target, string field, object value) =>
			target.GetType().GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(target, value);
	}
}
