/*
 * Handles a client's request to join the master's lobby. The client serializes an Info with its
 * colors, name, sheet, horn, mod list and game version. The master alone acts on it, on the Unity
 * main thread. It refuses on a version or mod mismatch and removes stale drivers with the same
 * name and address. If the lobby has room, it starts a coroutine that adds the remote driver,
 * sends that address a lobby snapshot and, half a second later, the track data. SendLobbyInfo is
 * static and also serves LobbyUpdateCopyRequest when a client asks for the snapshot again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using System.Linq;
using DG.Tweening;
using System.Collections;
using UnityEngine;

namespace Networking.Controllers {

	public class Join : IController {

		/// <summary>
		/// One formatter per controller instance, shared by Decode and Encode.
		/// </summary>
		BinaryFormatter bf = new BinaryFormatter { Binder = new ControllerInfoBinder(typeof(Info)) };

		[Serializable]
		public class Info : INetworkControllerInfo {
			public byte[] colors;
			public string name;
			public string sheetName;
			/// <summary>
			/// Filled from the sender's own build when the client creates the Info, so the value
			/// that travels is the joiner's version, compared by the master against
			/// Game.GetVersion().
			/// </summary>
			public string version = Game.GetVersion();
			public string[] modList = new string[0];
			public byte horn = 1;
			public Info(byte[] colors, string name, string sheetName, string[] modList, byte horn) {
				this.colors = colors;
				this.name = name;
				this.sheetName = sheetName;
				this.modList = modList;
				this.horn = horn;
			}
		}

		public void Decode(byte[] data, IPAddress sender) {
			Info info;
			using (MemoryStream memoryStream = new MemoryStream(data)) {
				// Deserialization happens on the calling thread before the master check, so a
				// non-master still parses the bytes and then drops them.
				info = (Info)bf.Deserialize(memoryStream);
			}
			LowDebug.Log("Decoding JOIN...");
			if (!Game.network.IsMaster) {
				return;
			}
			LowDebug.Log("I am the master, so I'm allowed to decode that!");

			// Every check below runs inside the queued callback, so a refused join leaves no trace
			// except a log line; nothing is sent back to the joiner.
			UnityMainThreadDispatcher.Instance().Enqueue(() => {

				if (info.version != Game.GetVersion()) {
					LowDebug.Log("Refused incoming connection from " + sender + ": received version " + info.version + ", expected " + Game.GetVersion());
					return;
				}
				// In ADDITIONAL_CONTENT mode the joiner's list must pass HasAtLeastMyMods; in
				// ALTERED_CONTENT it must pass HasSameLoadedModsAsMe; any other mod state skips
				// both checks.
				if (
					Disk.ModState == Disk.EModState.ADDITIONAL_CONTENT
					&& !Disk.HasAtLeastMyMods(info.modList)
				) {
					LowDebug.Log("Refused incoming connection from " + sender + ": They are missing mods that I have. They have: \n" + string.Join("\n", info.modList)
						+ "\n\nand I have:\n" + string.Join("\n", Disk.GetLoadedTransformativeMods()));
					return;
				}
				if (
					Disk.ModState == Disk.EModState.ALTERED_CONTENT
					&& !Disk.HasSameLoadedModsAsMe(info.modList)
				) {
					LowDebug.Log("Refused incoming connection from " + sender + ": Modlists do not match. Their list: \n" + string.Join("\n", info.modList) + "\n\nMy list::\n" + string.Join("\n", Disk.GetLoadedTransformativeMods()));
					return;
				}

				// expel duplicate drivers
				List<Driver> dupes = Game.i.Players.FindAll(
					o => !o.IsLocal
					&& o.playerName == info.name
					&& o.remoteAddress.ToString() == sender.ToString()
				);

				// A rejoin from the same address under the same name replaces the old remote
				// driver instead of leaving two, e.g. "Ann" from one address reconnecting removes
				// her previous driver first.
				foreach (var p in dupes) {
					LowDebug.Log("Destroying player {0} because name and remoteidentity are identical to incoming player {1}".Format(p.id, sender.ToString()));
					Game.i.DestroyPlayer(p);
				}

				if (Game.network.hasFreeSpotsInLobby) {
					Game.i.StartCoroutine(AcceptPlayerRoutine(sender, info));
				} else {
					LowDebug.Log("Refused incoming connection from " + sender + ": lobby is full or unjoinable.");
				}

			});
		}

		/// <summary>
		/// The driver is added before SendLobbyInfo so the snapshot already contains it, flagged
		/// isYourself for this address, and the client can learn its assigned id before track data
		/// arrives.
		/// </summary>
		private IEnumerator AcceptPlayerRoutine(IPAddress sender, Info info) {
			LowDebug.Log($"Accepting incoming connection from {sender.ToString()}");

			byte id = Game.i.GetNewCarID();
			Game.i.AddDriver(Driver.EBrainType.REMOTE, info.sheetName, info.colors, info.name, id, sender, info.horn);

			SendLobbyInfo(sender);
			yield return new WaitForSeconds(0.5f);

			// Send data on all tracks
			LowDebug.Log("Sending track data to " + sender);
			Game.network.SendMemoryTrackDataTo(sender);
		}

		/// <summary>
		/// Throws InvalidCastException if given anything but Join.Info.
		/// </summary>
		public byte[] Encode(INetworkControllerInfo iinfo) {
			Info info = (Info)iinfo;
			List<byte> stack = new List<byte>();
			using (MemoryStream memoryStream = new MemoryStream()) {
				bf.Serialize(memoryStream, info);
				stack.AddRange(memoryStream.ToArray());
			}
			return stack.ToArray();
		}

		/// <summary>
		/// Builds one UpdatePlayer.Info per player and sends the whole set to a single address.
		/// isYourself is true for every remote driver whose address equals the target, so two
		/// drivers sharing an address would both be marked.
		/// </summary>
		public static void SendLobbyInfo(IPAddress sender) {
			List<UpdatePlayer.Info> playerInfos = Game.i.Players.Select(o => new UpdatePlayer.Info(o.id) {
				name = o.playerName,
				isYourself = o.IsRemote && o.remoteAddress.Equals(sender),
				colors = o.colors,
				plannedPosition = o.plannedPosition,
				sheetName = o.sheetName,
				horn = o.horn
			}).ToList();
			var readyStatus = Game.network.serializationFriendlyReadyStatus;

			var updateInfo = new UpdateLobby.Info(
				Disk.GetLoadedTransformativeMods().ToArray(),
				readyStatus,
				playerInfos
			);

			// Encoding goes through the registered UPDATE_LOBBY controller so the bytes match what
			// UpdateLobby.Decode expects.
			var data = Game.network.controllers[EController.UPDATE_LOBBY].Encode(updateInfo);

			LowDebug.Log("Sending lobby update to "+sender);
			LowDebug.Log($"Contents of the lobby update ({data.Length} bytes):\n "+string.Join("\n", updateInfo.players.Select(o=>o.id+" isYourself?"+o.isYourself.ToString()+" "+o.name)));

			Game.network.Send(new NetworkMessage() {
				controller = EController.UPDATE_LOBBY,
				data = data
			}, sender);

			LowDebug.Log("Sent lobby update to "+sender+"!");
		}

	}
}
