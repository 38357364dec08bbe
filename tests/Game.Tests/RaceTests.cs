using System;
using System.IO;
using System.Linq;
using System.Reflection;
using ObvoTia.Example;
using ObvoTia.Shared;
using UnityEngine;
using Xunit;

/// <summary>
/// The race from the editor's test drive: countdown, laps, positions, finish, the record with its
/// ghost demo kept in the track file, the ghost's replay; remote cars; the Lua drivers.
/// </summary>
public class RaceTests
{
	static bool Go() => Game.race.raceStep == Race.ERaceStep.GO;

	[Fact]
	public void LapsPositionsFinishAndARecordWhoseGhostRacesNextTime()
	{
		using (var game = new GameHarness())
		{
			game.Start(EditorTests.Offline);
			game.Do(Editing.Open);
			game.Do(Editing.BuildCircuit, Gameplay.ROAD);
			game.Do(() =>
			{
				// Saved and loaded as the file browser does, then driven from the editor
				byte[] file = TrackMaster.Serialize();
				Disk.SaveTrack(TrackMaster.trackInfo.trackName, file);
				TrackMaster.LoadFrom(file);
				Game.i.AddZombiePlayer();
				Game.i.TestTrack();
				Racing.FreezeCars();
			});
			Assert.Equal((Race.ERaceStep.COUNTDOWN, 3, true), game.Get(() => (Game.race.raceStep, Game.race.countdown, Racing.Car(Game.i.localPlayer).IsParalyzed())));
			game.Until(Go, 200);

			game.Do(Racing.Step, 4);
			Assert.Equal((1, 4, 1), game.Get(() => (Game.i.localPlayer.lap, Game.i.localPlayer.currentTrackElement.index, Game.race.GetLocalPosition())));
			game.Do(Racing.StepZombie, 7);
			Assert.Equal((2, 1), game.Get(() => (Racing.Zombie.lap, Game.race.GetPositionOf(Racing.Zombie))));
			game.Do(Racing.Step, 14);
			Assert.Equal((true, 1), game.Get(() => (Game.i.localPlayer.hasFinishedRace, Game.race.GetLocalPosition())));
			Assert.Equal((game.Get(() => Game.i.localPlayer.playerName), true), game.Get(() => (TrackMaster.trackInfo.BestScoreHolder, TrackMaster.HasDemo)));
			game.Do(Racing.StepZombie, 11);
			game.Until(() => Game.i.isInEditor, 200);

			// The track on disk now holds both records and the demo of the best one
			game.Until(() => Racing.TrackOnDisk().GetNonEmptyScoresCount() == 2, 500);
			game.Do(() => TrackMaster.LoadFrom(Racing.FileOnDisk()));
			Assert.True(game.Get(() => TrackMaster.bestTimeDemo.Events.Count > 10));
			game.Do(() => { Game.i.TestTrack(); Racing.FreezeCars(); });
			game.Until(Go, 200);
			// The ghost drives the recorded race (timed on the clock) to where the record finished
			game.Until(() => Vector3.Distance(Racing.Car(Game.i.Players.Find(o => o.IsGhost)).transform.position, Racing.finish) < 1, 500);
			Assert.Equal(0, game.Errors);
		}
	}

	[Fact]
	public void RemoteCarFollowsItsNetworkStates()
	{
		using (var game = new GameHarness())
		{
			game.Start(EditorTests.Offline);
			game.Do(Editing.Open);
			game.Do(Editing.BuildCircuit, Gameplay.ROAD);
			game.Do(() =>
			{
				// The vehicle named in another case than the library's
				Game.i.AddDriver(Driver.EBrainType.REMOTE, "Standard", null, "Remote", Game.i.GetNewCarID(), System.Net.IPAddress.Loopback);
				Game.i.TestTrack();
			});
			game.Until(Go, 200);
			game.Do(() =>
			{
				Driver remote = Game.i.Players.Find(o => o.IsRemote);
				remote.AddCatchUpState(new Networking.Controllers.CarState.Info(remote.id) { position = new SerializableVector3(-30, 4, -20), rotation = Quaternion.identity, velocity = new SerializableVector3(0, 0, 0) });
				remote.AddCatchUpState(new Networking.Controllers.CarState.Info(remote.id) { position = new SerializableVector3(-20, 4, -20), rotation = Quaternion.identity, velocity = new SerializableVector3(0, 0, 0) });
			});
			game.Frames(2);
			// Each queued state is caught up in turn, up to the last one
			Assert.True(game.Get(() => Vector3.Distance(Game.i.Players.Find(o => o.IsRemote).vehicleTransform.position, new Vector3(-20, 4, -20)) < 0.5f));
		}
	}

	[Fact]
	public void LuaDriverAnswersItsHooksAndABrokenScriptIsLeftOut()
	{
		using (var game = new GameHarness())
		{
			string script = Path.Combine(game.SoftData, "AI", "ZOMBIE.LUA");
			File.WriteAllText(script, "function ON_RACE_START() LOG('start ' .. GET_NAME() .. ' in ' .. GET_VEHICLE()) end\n"
				+ "function ON_COLLISION() local p, w = GET_PLAYER_WORLD_POSITION(GET_RANK()), GET_WORLD_POSITION() LOG('seen at ' .. tostring(p.x == w.x and p.z == w.z)) end\n"
				+ "function COMPUTE_AI() local t = GET_NEXT_TRACKPART_RELATIVE_POSITION() SET_AI_INPUTS({ x = 0.5, y = t.y }) if HAS_POWERUP() then TRIGGER_POWERUP() end end\n"
				+ "function ON_FINISH_RACE() LOG('finished') end\n");
			Racing.Launch(game);
			game.Until(Go, 200);
			game.Frames(2);
			// The next part is ahead of the car on the starting line, at its height
			Assert.Equal(new Vector2(0.5f, 1), game.Get(() => Racing.Zombie.zombieInputs));
			game.Do(() => Racing.Zombie.heldPowerUp = PowerUp.EType.ROCKET);
			game.Frames(2);
			Assert.Equal((false, 1f), game.Get(() => (Racing.Zombie.hasPickup, Racing.Car(Racing.Zombie).powerUpAccelerationBonuses)));
			// The racer at its own rank is seen where its car is
			game.Do(() => Racing.Zombie.OnZombieCollide(null));
			game.Do(() => Racing.Zombie.DeclareRaceFinished(TimeSpan.FromSeconds(9)));
			string log = File.ReadAllText(Path.Combine(game.Root, "logs", "AI_LUA.log"));
			Assert.Contains("start CPU 1 in STANDARD", log);
			Assert.Contains("finished", log);
			Assert.Contains("seen at true", log);
			game.Quit();

			File.WriteAllText(script, "function COMPUTE_AI( this is not Lua");
			Racing.Launch(game);
			game.Until(Go, 200);
			Assert.Equal((1, true), game.Get(() => (Game.i.Players.Count, Game.i.localPlayer.hasCar)));
			Assert.Contains("left out of the race", game.Log);
			Assert.Contains("ERROR", File.ReadAllText(Path.Combine(game.Root, "logs", "AI_LUA.log")));
			game.Quit();

			// A script file gone from the disk since the start is left out the same way
			File.WriteAllText(script, "function COMPUTE_AI() end\n");
			game.Start(EditorTests.Offline);
			game.Do(() => File.Delete(VirtualFileSystem.Resolve(Disk.GetAIScripts().First())));
			game.Do(Editing.Open);
			game.Do(Editing.BuildCircuit, Gameplay.ROAD);
			game.Do(() => { Game.i.AddZombiePlayer(); Game.i.TestTrack(); });
			game.Until(Go, 200);
			Assert.Equal(1, game.Get(() => Game.i.Players.Count));
		}
	}

	[Fact]
	public void CarMadeWhileTheSoundsLoadHornsAndARocketRaisesItsTopSpeedOnce()
	{
		using (var game = new GameHarness())
		{
			game.Start(EditorTests.Offline);
			// The sound banks load again, as at the start, while a car is made
			game.Do(() => { Disk.LoadSounds(); Game.i.localPlayer.SpawnCar(); });
			game.Until(() => SoundPlayer.IsLoaded);
			game.Frames(1);
			game.Do(() => Game.i.localPlayer.Horn());
			Assert.True(game.Get(() => Racing.Car(Game.i.localPlayer).GetComponentsInChildren<AudioSource>().All(o => o.rolloffMode == AudioRolloffMode.Linear)));

			// Full throttle with a rocket (+5): the top speed eases to the car's 10 + 5
			game.Do(() => { Game.i.localPlayer.TriggerPowerUp(PowerUp.EType.ROCKET); Input.SetAxis("Vertical", 1); });
			game.Frames(200);
			Assert.InRange(game.Get(() => Racing.Car(Game.i.localPlayer).GetCurrentSpeed()), 14.5f, 15f);
			game.Quit();

			// With the sound off, the horn plays nothing
			game.Start(g => g.disableSound = true);
			game.Do(() => Game.i.localPlayer.SpawnCar());
			game.Frames(30);
			game.Do(() => Game.i.localPlayer.Horn());
			Assert.True(game.Get(() => Game.i.localPlayer.IsHorning()));
		}
	}
}

/// <summary>
/// Runs in the game's domain. The engine stand-in simulates no physics, so the cars are frozen and
/// put on the next element of the layout, as driving along the track would.
/// </summary>
public static class Racing
{
	public static Vector3 finish;

	public static Driver Zombie => Game.i.Players.Find(o => o.IsZombie);
	public static Vehicle Car(Driver driver) => driver.vehicleTransform.GetComponent<Vehicle>();

	public static void Launch(GameHarness game, byte road = Gameplay.ROAD)
	{
		game.Start(EditorTests.Offline);
		game.Do(Editing.Open);
		game.Do(Editing.BuildCircuit, road);
		game.Do(() => { Game.i.AddZombiePlayer(); Game.i.TestTrack(); FreezeCars(); });
	}

	public static void FreezeCars()
	{
		foreach (Driver driver in Game.i.Players.Where(o => !o.IsGhost)) Car(driver).Freeze();
	}

	public static void Step(int elements) => Step(Game.i.localPlayer, elements);
	public static void StepZombie(int elements) => Step(Zombie, elements);

	static void Step(Driver driver, int elements)
	{
		for (int i = 0; i < elements; i++)
		{
			Car(driver).transform.position = driver.currentTrackElement.next.GetNavigationPosition();
			Editing.Frames(1);
			// Race times are read on the clock, so the frames keep its pace
			System.Threading.Thread.Sleep(20);
			if (driver.IsLocal && driver.hasFinishedRace && finish == Vector3.zero) finish = Car(driver).transform.position;
		}
	}

	public static byte[] FileOnDisk() => Directory.GetFiles(Path.Combine(Application.persistentDataPath, "My tracks"))
		.Select(File.ReadAllBytes).First(o => TrackDecoder.ParseHeaders(o).id == TrackMaster.trackInfo.id);
	public static TrackInfo TrackOnDisk() => TrackDecoder.ParseHeaders(FileOnDisk());
}
