/*
 * Carries the master's full lobby snapshot: the mod list, ready flags by driver id, and one
 * UpdatePlayer.Info per player, as built by Join.SendLobbyInfo. On a client's main thread it first
 * adopts the id of the entry flagged isYourself. It then reconciles drivers against the snapshot,
 * adding unknown ids, updating known ones and destroying remote drivers the snapshot no longer
 * lists. Finally it applies ready states when in a group and stores the mod list. The master
 * rejects these messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using System.Linq;

namespace Networking.Controllers {

	public class UpdateLobby : IController {

		BinaryFormatter bf = new BinaryFormatter { Binder = new ControllerInfoBinder(typeof(Info)) };

		[Serializable]
		public class Info : INetworkControllerInfo {
			public string[] modList;

			public Dictionary<byte, bool> readyStatus = new Dictionary<byte, bool>();

			public List<UpdatePlayer.Info> players = new List<UpdatePlayer.Info>();

			public Info(string[] modList, Dictionary<byte, bool> readyStatus,
				List<UpdatePlayer.Info> players) {
				this.modList = modList;
				this.readyStatus = readyStatus;
				this.players = players;
			}
		}

		public void Decode(byte[] data, IPAddress sender) {
			Info info;
			if (Game.network.IsMaster) {
				LowDebug.LogError("I received lobby information even though I AM MASTER, should NOT happen");
				return;
			} else {
				LowDebug.Log("Preparing to decode "+data.Length+" bytes of lobby update from Master...");
				using (MemoryStream memoryStream = new MemoryStream(data)) {
					try {
						info = (Info)bf.Deserialize(memoryStream);
					} catch(Exception e) {
						// On a parse failure the payload is logged as ASCII and as hex bytes, and
						// nothing changes.
						LowDebug.LogWarning("Error while trying to decode lobby update!\n"+e+"\n"+System.Text.Encoding.ASCII.GetString(data)+"\n================\n"+string.Join(" ", data.Select(o=>o.ToString("X2"))));
						return;
					}
				}
			}

			LowDebug.Log("Dispatching the decode operation on the UnityMainThread");
			UnityMainThreadDispatcher.Instance().Enqueue(() => {
				LowDebug.Log("Decoding UPDATE_LOBBY received from Master.");
				LowDebug.Log(string.Join("|", info.players.Select(o=>o.isYourself.ToString()+" "+o.id)));

				// Only the first isYourself entry is used, because of the break. DeclareIDCorrect
				// follows the id change.
				foreach (Networking.Controllers.UpdatePlayer.Info player in info.players) {
					if (player.isYourself) {
						Game.i.localPlayer.id = player.id;
						Game.network.DeclareIDCorrect();
						break;
					}
				}

				// Every remote driver starts as a removal candidate; each snapshot entry rescues
				// the driver with its id.
				List<Driver> driversToDestroy = Game.i.Players.FindAll(o => o.IsRemote);
				foreach (UpdatePlayer.Info player in info.players) {

					// The search includes the local player, whose id was just set to its own
					// entry, so that entry updates it instead of adding a duplicate.
					Driver matchingDriver = Game.i.Players.Find(o => o.id == player.id);
					if (matchingDriver == null) {
						// Remote drivers created on a client get a null address.
						matchingDriver = Game.i.AddDriver(Driver.EBrainType.REMOTE, player.sheetName, player.colors, player.name, player.id, null, player.horn);
						matchingDriver.plannedPosition = player.plannedPosition;
						LowDebug.Log("Added NEW driver "+player.name+" with ID "+player.id+" and planned position "+player.plannedPosition);
					} else {
						matchingDriver.id = player.id;
						matchingDriver.playerName = player.name;
						matchingDriver.colors = player.colors;
						matchingDriver.plannedPosition = player.plannedPosition;
						matchingDriver.horn = player.horn;
						LowDebug.Log("Updated EXISTING driver "+player.name+" with ID "+player.id+" and planned position "+player.plannedPosition);
					}
					// Example: remote ids 2, 3 and 5 with a snapshot of 1, 2 and 3 (1 being local)
					// leaves only 5 to destroy.
					driversToDestroy.RemoveAll(o => o.id == matchingDriver.id);
				}

				// Destroy old drivers
				foreach(Driver driver in driversToDestroy) {
					Game.i.DestroyPlayer(driver);
					LowDebug.Log("Destroying (supposedly?) dead driver "+driver.id+" of remote identity "+driver.remoteAddress+" because they are not part of the lobby update the master sent");
				}

				// A null readyStatus is tolerated and ready states are left untouched; they are
				// also skipped when not in a group.
				if (info.readyStatus != null && Game.party.IsInGroup) {
					foreach (byte key in info.readyStatus.Keys) {
						Game.party.SetReadyState(Game.i.GetPlayer(key), info.readyStatus[key]);
						LowDebug.Log("Set ready state of driver ID "+key+" to "+ info.readyStatus[key].ToString());
					}
				}

				Game.party.mods = info.modList;
			});
		}

		public byte[] Encode(INetworkControllerInfo iinfo) {
			Info info = (Info)iinfo;
			List<byte> stack = new List<byte>();
			using (MemoryStream memoryStream = new MemoryStream()) {
				bf.Serialize(memoryStream, info);
				stack.AddRange(memoryStream.ToArray());
			}
			return stack.ToArray();
		}
	}
}
