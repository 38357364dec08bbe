/*
 * Handles a client leaving. The empty Info means the message itself is the signal. The master maps
 * the sender's address to its remote driver and destroys it on the Unity main thread; other peers
 * ignore the message.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;

namespace Networking.Controllers {
	public class Leave : IController {

		BinaryFormatter bf = new BinaryFormatter();

		[System.Serializable]
		public class Info : INetworkControllerInfo {
		}

		public void Decode(byte[] data, IPAddress sender) {
			if (Game.network.IsMaster) {
				UnityMainThreadDispatcher.Instance().Enqueue(() => Game.i.DestroyPlayer(Game.i.GetRemotePlayer(sender)));
			}
		}

		public byte[] Encode(INetworkControllerInfo iinfo) {
			Leave.Info info = (Leave.Info)iinfo;
			List<byte> stack = new List<byte>();
			using (MemoryStream memoryStream = new MemoryStream()) {
				bf.Serialize(memoryStream, info);
				stack.AddRange(memoryStream.ToArray());
			}
			return stack.ToArray();
		}
	}
}
