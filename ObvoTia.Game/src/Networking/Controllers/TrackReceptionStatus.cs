/*
 * Lets a client report track reception to the master. One Info can ask for a resend of a single
 * chunk of a payload and can also declare that everything arrived. The master resends that chunk
 * to the sender. It marks the sender's driver ready only when the finished flag comes with the
 * payload id the master currently holds. Non-masters ignore the message. Any exception during
 * decoding is caught and logged, so it never leaves Decode.
 */
using DG.Tweening;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using ObvoTia.Shared;
using UnityEngine;

namespace Networking.Controllers {
	public class TrackReceptionStatus : IController {
		[Serializable]
		public class Info : INetworkControllerInfo {
			public bool askingForResend;
			public uint payloadID;
			public ushort chunkID;
			public bool finishedReceivingEverything;
		}

		BinaryFormatter bf = new BinaryFormatter { Binder = new ControllerInfoBinder(typeof(Info)) };

		public TrackReceptionStatus() { }

		public void Decode(byte[] data, IPAddress sender) {
			try {
				if (Game.network.IsMaster) {
					LowDebug.Log("Received a TRACK_RECEPTION_STATUS from " + sender + ", decoding it...");
					using (var memoryStream = new MemoryStream(data)) {
						Info info = (Info)bf.Deserialize(memoryStream);

						// The resend and finished checks are independent, so one message can
						// trigger both.
						if (info.askingForResend) {
							LowDebug.LogWarning("Received a BAD_DATA signal from "+sender+", sending them the track data one more time: Payload "+info.payloadID+", chunk "+info.chunkID+".");
							Game.network.ReSendMemoryTrackDataChunkTo(sender, info.payloadID, info.chunkID);
						} else {
							LowDebug.Log("Not asking for resend...");
						}

						// A finished report for an older payload only logs, e.g. payload 3
						// arriving while Game.network.payloadID is 4, so a player is not marked
						// ready for a stale track.
						if (info.finishedReceivingEverything && Game.network.payloadID == info.payloadID) {
							// The player has received the track!
							Driver driver = Game.i.GetRemotePlayer(sender);
							LowDebug.Log("Track OK for "+sender+", setting ready state TRUE for Player ID "+driver.id);
							// Called directly on the receiving thread, inside the try block.
							Game.party.SetReadyState(driver, true);
						} else {
							LowDebug.Log("not finished receiving everything, or payload ID is wrong (expecting " + Game.network.payloadID + ", receiving " + info.payloadID + ")");
						}
					}
				}
			} catch(Exception e) {
				LowDebug.LogError("ERROR while decoding a track reception status. Details below:");
				LowDebug.LogError(e);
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
