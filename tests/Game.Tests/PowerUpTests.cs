using System.Reflection;
using ObvoTia.Example;
using UnityEngine;
using Xunit;

/// <summary>
/// Power-ups in a test drive: one picked up from the road and used with Jump, then rocket, oil, ice
/// and zap, each on the cars its code reaches. The stand-in's physics sends no trigger message, so
/// the tests send it as the engine would.
/// </summary>
public class PowerUpTests
{
	static Driver Local => Game.i.localPlayer;

	static void Enter(Component trigger, Driver driver) =>
		trigger.GetType().GetMethod("OnTriggerEnter", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(trigger, new object[] { Racing.Car(driver).GetComponent<Collider>() });

	[Fact]
	public void PowerUpsChangeTheValuesOfTheCarsTheyReach()
	{
		using (var game = new GameHarness())
		{
			Racing.Launch(game, (byte)(Gameplay.POWERUP_ROAD + (int)PowerUp.EType.ROCKET));
			game.Until(() => Game.race.raceStep == Race.ERaceStep.GO, 200);
			// The editor's music gave way to the race's
			Assert.Equal((false, true), game.Get(() => (SoundPlayer.IsPlaying("bgm_city_editor"), SoundPlayer.IsPlaying("bgm_city_race_day"))));

			// Rocket: picked up, used with Jump, +1 acceleration and +5 top speed for 5 s
			game.Do(() => Enter(Editing.At(5, 5).GetComponentInChildren<PickablePowerUp>(), Local));
			Assert.Equal(PowerUp.EType.ROCKET, game.Get(() => Local.heldPowerUp));
			game.Do(() => Input.SetButton("Jump", true));
			game.Frames(1);
			game.Do(() => Input.SetButton("Jump", false));
			Assert.Equal((false, 1f, 5f), game.Get(() => (Local.hasPickup, Racing.Car(Local).powerUpAccelerationBonuses, Racing.Car(Local).powerUpMaxSpeedBonuses)));
			game.Frames(260);
			Assert.Equal((0f, 0f), game.Get(() => (Racing.Car(Local).powerUpAccelerationBonuses, Racing.Car(Local).powerUpMaxSpeedBonuses)));

			// Oil: a slick that spares its owner for 2 s and oils the other car for 4 s; a slick of 3 s
			// stays until the last car it oiled is de-oiled
			game.Do(() => { Local.heldPowerUp = PowerUp.EType.OIL; Local.TriggerPowerUp(PowerUp.EType.OIL); Object.FindObjectOfType<PowerUpOilSplat>().lifespan = 3; });
			game.Frames(1);
			game.Do(() => { var slick = Object.FindObjectOfType<PowerUpOilSplat>(); Enter(slick, Local); Enter(slick, Racing.Zombie); });
			Assert.Equal((0, 1), game.Get(() => (Racing.Car(Local).oiledMaluses, Racing.Car(Racing.Zombie).oiledMaluses)));
			game.Frames(120);
			game.Do(() => Enter(Object.FindObjectOfType<PowerUpOilSplat>(), Local));
			game.Frames(90);
			Assert.Equal((1, 0), game.Get(() => (Racing.Car(Local).oiledMaluses, Racing.Car(Racing.Zombie).oiledMaluses)));
			game.Frames(120);
			Assert.Equal((0, false), game.Get(() => (Racing.Car(Local).oiledMaluses, (bool)Object.FindObjectOfType<PowerUpOilSplat>())));

			// Ice: the thrower runs; a car it hits is frozen in a block, paralyzed for 4 s
			game.Do(() => { Local.TriggerPowerUp(PowerUp.EType.ICE); Racing.Zombie.FreezeVehicleInIceBlock(4); });
			Assert.Equal((true, true), game.Get(() => (Racing.Car(Local).powerUpVisuals.GetComponent<IcePowerUp>().iceShuriken.isPlaying, Racing.Car(Racing.Zombie).IsParalyzed())));
			game.Frames(210);
			Assert.Equal((false, false), game.Get(() => (Racing.Zombie.isFrozenInIceBlock, Racing.Car(Racing.Zombie).IsParalyzed())));

			// Zap: a car entering the zap's reach is pushed away from the zapper
			game.Do(() =>
			{
				Racing.Car(Racing.Zombie).Unfreeze();
				Local.TriggerPowerUp(PowerUp.EType.ELECTRIC);
				Enter(Racing.Car(Local).powerUpVisuals.GetComponent<ZapPowerUp>().trigger, Racing.Zombie);
			});
			game.Frames(3);
			Assert.True(game.Get(() => Vector3.Dot(Racing.Car(Racing.Zombie).Body.velocity, Racing.Zombie.vehicleTransform.position - Local.vehicleTransform.position) > 0));

			// With a ghost in the race, no pickup is shown
			game.Do(() => { TrackMaster.bestTimeDemo = new Demo { PlayerName = "Ana", CarSheet = Local.sheetName }; Game.i.RestartGame(); });
			game.Frames(10);
			Assert.False(game.Get(() => Editing.At(5, 5).GetComponentInChildren<PickablePowerUp>().visual.activeSelf));
			Assert.Equal(0, game.Errors);
		}
	}
}
