/*
 * Lets the master move clients between game states. Info carries the target state and the current
 * track's Guid. On the client's main thread, PRE_RACE_IN_GARAGE either restarts the running race
 * or launches the track held in memory, MENU returns to the lobby, and any other state does
 * nothing. The master ignores these messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Policy;

namespace Networking.Controllers {

	public class UpdateGameState : IController {

		BinaryFormatter bf = new BinaryFormatter { Binder = new ControllerInfoBinder(typeof(Info)) };

		[Serializable]
		public class Info : INetworkControllerInfo {
			public Game.EGameState newState;
			public Guid trackGuid;

			/// <summary>
			/// Deserialization fills the fields from the stream without calling this constructor.
			/// </summary>
			public Info(Game.EGameState newState, Guid currentTrackGuid) {
				this.newState = newState;
				trackGuid = currentTrackGuid;
			}
		}

		public void Decode(byte[] data, IPAddress sender) {
			if (Game.network.IsMaster) {
				LowDebug.LogWarning("Someone tried to give me a game state update, but I am Master!!");
				return;
			}
			using (MemoryStream memoryStream = new MemoryStream(data)) {
				Info status = (Info)bf.Deserialize(memoryStream);
				UnityMainThreadDispatcher.Instance().Enqueue(() => {
					if (status.newState == Game.EGameState.PRE_RACE_IN_GARAGE) {
						// A restart needs all three: in game, race at POST_RACE, and the same
						// track id. If trackInfo is null, the lifted comparison is false and
						// LaunchFromMemory runs instead.
						if(Game.i.isInGame && Game.race.raceStep == Race.ERaceStep.POST_RACE && status.trackGuid == TrackMaster.trackInfo?.id) {
							LowDebug.Log("Received a restart signal for the current game! Let's restart the race on the same map.");
							Game.i.RestartGame();
						} else {
							TrackMaster.LaunchFromMemory();
						}
					}
					// Checked separately from the garage case, but a message has only one state,
					// so at most one branch runs.
					if (status.newState == Game.EGameState.MENU) {
						Game.i.QuitAndReturnToLobby();
					}
				});
				
			}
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
