/*
 * Relays power-up activations. Info names a driver id and a power-up type. On the main thread the
 * receiver looks up that driver and triggers the power-up. The master also rejects reports whose
 * sender address does not own the id. It then re-sends the same Info to every remote driver, so
 * each client triggers it as well. Clients act on whatever the master forwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;

namespace Networking.Controllers {

	public class PowerUpActivation : IController {

		BinaryFormatter bf = new BinaryFormatter { Binder = new ControllerInfoBinder(typeof(Info)) };

		[Serializable]
		public class Info : INetworkControllerInfo {
			public PowerUp.EType powerUpType;
			public readonly byte id;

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
				Driver aboutPlayer = Game.i.GetPlayer(info.id);

				// When sender is null the ownership check is skipped.
				if (Game.network.IsMaster && sender != null && Game.i.GetRemotePlayer(sender) != aboutPlayer) {
					LowDebug.LogError("Received info for player id who is not coming from that player... Someone is trying to cheat.");
					return;
				}

				aboutPlayer.TriggerPowerUp(info.powerUpType);

				// The forward list holds every remote driver, including the one the activation
				// came from.
				if(Game.network.IsMaster) {
					// Redistribute the event because he is the master
					foreach (Driver o in Game.i.Players.FindAll(o => o.IsRemote)) {
						NetworkMessage message = new NetworkMessage() {
							controller = EController.POWERUP_ACTIVATION,
							data = Encode(info)
						};
						Game.network.Send(message, o.remoteAddress);
					}
				}
			});
		}

		public byte[] Encode(INetworkControllerInfo iinfo) {
			PowerUpActivation.Info info = (PowerUpActivation.Info)iinfo;
			List<byte> stack = new List<byte>();
			using (MemoryStream memoryStream = new MemoryStream()) {
				bf.Serialize(memoryStream, info);
				stack.AddRange(memoryStream.ToArray());
			}
			return stack.ToArray();
		}
	}
}
