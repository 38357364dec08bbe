/*
 * Propagates one driver's name, colors, sheet, planned position and horn. A client sends its
 * changes to the master. The master checks that the sender owns the id, applies the changes,
 * notifies the party and re-sends them to every remote driver. Each client applies the forwarded
 * copy the same way. An entry flagged isYourself, accepted only on clients, also hands that client
 * a new id and planned position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;

namespace Networking.Controllers {

	public class UpdatePlayer : IController {

		BinaryFormatter bf = new BinaryFormatter { Binder = new ControllerInfoBinder(typeof(Info)) };

		[Serializable]
		public class Info : INetworkControllerInfo {
			/// <summary>
			/// Set only through the constructor; deserialization restores it from the stream.
			/// </summary>
			public readonly byte id;
			public bool isYourself;

			public string name;
			public byte[] colors;
			public string sheetName;
			public byte plannedPosition;
			public byte horn;
			
			public Info(byte id) {
				this.id = id;
			}
		}

		public void Decode(byte[] data, IPAddress sender) {
			Info info;
			using (MemoryStream memoryStream = new MemoryStream(data)) {
				info = (Info)bf.Deserialize(memoryStream);
			}

			UnityMainThreadDispatcher.Instance().Enqueue(() => {

				// The local id is reassigned before the lookup below, so GetPlayer then finds the
				// local driver under its new id.
				if (info.isYourself) {
					if (Game.network.IsMaster) {
						LowDebug.LogError("Someone is trying to cheat.. Received a isYourself while being master");
						return;
					} else {
						Game.i.localPlayer.id = info.id;
						Game.i.localPlayer.plannedPosition = info.plannedPosition;
					}
				}
				
				Driver aboutPlayer = Game.i.GetPlayer(info.id);

				// Updates for ids with no driver are dropped.
				if (aboutPlayer == null) {
					LowDebug.Log($"Discarding received info for a non existent player (id {info.id})!");
					return;
				}

				// On the master, the driver found by the sender's address must be the one named by
				// the id, or nothing is applied.
				if (Game.network.IsMaster && sender != null && Game.i.GetRemotePlayer(sender) != aboutPlayer) {
					LowDebug.LogError($"Received info for player id {info.id} who is not coming from that player ({aboutPlayer})... Someone is trying to cheat?");
					return;
				}

				// Update that player's info with the received info
				aboutPlayer.colors = info.colors;
				aboutPlayer.playerName = info.name;
				// The sheet goes through SetSheetName, while the other fields are assigned
				// directly.
				aboutPlayer.SetSheetName(info.sheetName);
				aboutPlayer.plannedPosition = info.plannedPosition;
				aboutPlayer.horn = info.horn;

				
				Game.party.NotifyPlayerUpdate(aboutPlayer);

				// The forwarded Info always has isYourself false, since the master returned
				// earlier on true; the original sender also receives a copy.
				if(Game.network.IsMaster) {
					// Redistribute the event because he is the master
					foreach(Driver o in Game.i.Players.FindAll( o => o.IsRemote)) {
						NetworkMessage message = new NetworkMessage() {
							controller = EController.UPDATE_PLAYER,
							data = Encode(info)
						};
						Game.network.Send(message, o.remoteAddress);
					}
				}
			}
			);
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
