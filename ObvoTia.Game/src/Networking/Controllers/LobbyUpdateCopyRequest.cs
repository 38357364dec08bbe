/*
 * Lets a client ask for another copy of the lobby state. The empty Info only signals the request,
 * and the master answers with Join.SendLobbyInfo for that sender; other peers ignore it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;

namespace Networking.Controllers {

	public class LobbyUpdateCopyRequest : IController {

		BinaryFormatter bf = new BinaryFormatter();

		[Serializable]
		public class Info : INetworkControllerInfo {

		}

		public void Decode(byte[] data, IPAddress sender) {
			if (Game.network.IsMaster) {
				LowDebug.LogWarning("Received copy request from "+sender+", sending update lobby to them again.");
				// Called directly on the receiving thread, not queued to the main thread as Join's
				// handler does.
				Join.SendLobbyInfo(sender);
				LowDebug.Log("Finished sending additional copy");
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
