/*
 * Carries the master's race progress to clients: the race step, finish times keyed by driver id,
 * and the ordered list of driver ids by position. A client applies the positions, then declares
 * finish times for every listed driver but its own, and sets the race step last. The master
 * ignores incoming race states. Unlike most controllers here, the changes are applied directly on
 * the receiving thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;

namespace Networking.Controllers {

	public class RaceState : IController {

		BinaryFormatter bf = new BinaryFormatter { Binder = new ControllerInfoBinder(typeof(Info)) };

		[Serializable]
		public class Info : INetworkControllerInfo {
			public Race.ERaceStep raceStep;
			/// <summary>
			/// A null TimeSpan is passed on unchanged to DeclareRaceFinished for that driver.
			/// </summary>
			public Dictionary<byte, TimeSpan?> finishTimes = new Dictionary<byte, TimeSpan?>();
			public List<byte> positions = new List<byte>();
		}

		public void Decode(byte[] data, IPAddress sender) {

			Info info;
			using (MemoryStream memoryStream = new MemoryStream(data)) {
				info = (Info)bf.Deserialize(memoryStream);
			}

			if (Game.network.IsMaster) {
				LowDebug.LogWarning("IsMaster should NOT receive race states...");
				return;
			}

			LowDebug.Log("Received a race state from master! Positions: " + string.Join(" => ", info.positions));

			Game.race.SetRacePositions(info.positions);
			foreach (byte id in info.finishTimes.Keys) {
				// The local driver's finish time is never overwritten by the master's copy.
				if (id != Game.i.localPlayer.id) {
					Game.i.GetPlayer(id).DeclareRaceFinished(info.finishTimes[id]);
					LowDebug.Log(string.Format("Finishtime for driver {0}{1}: {2}", id, id == Game.i.localPlayer.id ? " (that's me!)" : string.Empty, info.finishTimes[id]));
				}
			}

			Game.race.raceStep = info.raceStep;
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
