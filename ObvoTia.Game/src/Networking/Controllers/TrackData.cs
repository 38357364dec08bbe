/*
 * Transfers track data in chunks. Each Info holds one chunk's bytes, its index, the total chunk
 * count, the track GUID, a payload id, and a SHA-256 hex hash computed when the chunk is built.
 * The receiver recomputes the hash. On a mismatch, or a simulated 1% loss when simulateLostPackets
 * is set, it reports the chunk index through SendMissingTrackDataChunkSignal. Otherwise it hands
 * the chunk to AddToTrackBuilder on the main thread, which receives the index, total and payload
 * id needed to assemble it.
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
using System.Text;
using ObvoTia.Shared;
using UnityEngine;

namespace Networking.Controllers {
/// <summary>
/// This controller is intended to supply Track data.
/// </summary>
	public class TrackData : IController {
		[Serializable]
		public class Info : INetworkControllerInfo {
			public readonly byte[] serializedChunk;
			public readonly string hash;


			public readonly byte[] content;
			/// <summary>
			/// Being ushort, index and total limit a payload to 65535 chunks.
			/// </summary>
			public readonly ushort chunkIndex;
			public readonly ushort totalChunks;
			public readonly string trackGUID;

			public readonly uint payloadID;

			public Info(byte[] content, ushort chunkIndex, ushort totalChunks, string trackGUID, uint payloadID) {
				this.content = content;
				this.chunkIndex = chunkIndex;
				this.totalChunks = totalChunks;
				this.trackGUID = trackGUID;
				this.payloadID = payloadID;

				// Produces 64 lowercase hex characters from the 32-byte digest, two per byte; a
				// byte 0x0A becomes "0a".
				using (SHA256 sha256Hash = SHA256.Create()) {
					// ComputeHash - returns byte array
					byte[] bytes = sha256Hash.ComputeHash(content);

					// Convert byte array to a string
					StringBuilder builder = new StringBuilder();
					for (int i = 0; i < bytes.Length; i++) {
						builder.Append(bytes[i].ToString("x2"));
					}
					this.hash = builder.ToString();
				}
			}


		}

		BinaryFormatter bf = new BinaryFormatter { Binder = new ControllerInfoBinder(typeof(Info)) };



		public TrackData() { }

		public void Decode(byte[] data, IPAddress sender) {
			// The master only logs here; the chunk is still checked and passed on.
			if (Game.network.IsMaster) {
				LowDebug.LogWarning("Someone sent me trackdata even though I am master...is " + sender + " trying to cheat?");
			}
			using (var memoryStream = new MemoryStream(data)) {
				// Deserialization does not run the Info constructor, so hash is the sender's value
				// and can be compared with the one computed on arrival.
				Info trackData = (Info)bf.Deserialize(memoryStream);
				string computedHash;
				using (SHA256 sha256Hash = SHA256.Create()) {
					// ComputeHash - returns byte array
					byte[] bytes = sha256Hash.ComputeHash(trackData.content);

					// Convert byte array to a string
					StringBuilder builder = new StringBuilder();
					for (int j = 0; j < bytes.Length; j++) {
						builder.Append(bytes[j].ToString("x2"));
					}
					computedHash = builder.ToString();
				}

				// && binds tighter than ||, so this is a hash mismatch OR (simulateLostPackets AND
				// a random draw under 0.01).
				if (computedHash != trackData.hash || Game.network.simulateLostPackets && new System.Random().NextDouble() < 0.01f) {
					// Only the chunk index is handed to the missing-chunk signal; the payload id
					// is not.
					LowDebug.LogWarning("Incorrect reception of track data, expected " + trackData.hash + " but received " + computedHash + ". Requesting an additional copy.");

					// Send a message saying it was wrong
					Game.network.SendMissingTrackDataChunkSignal(trackData.chunkIndex);


				} else {
					// Hashing and parsing happen on the receiving thread; only accepted chunks are
					// queued to the main thread.
					UnityMainThreadDispatcher.Instance().Enqueue(() => {
						LowDebug.Log("Received track chunk " + trackData.chunkIndex + " from payload " + trackData.payloadID + " successfully (" + trackData.content.Length + " bytes)");
						Game.network.AddToTrackBuilder(trackData.content, trackData.chunkIndex, trackData.totalChunks, trackData.payloadID);
					});
				}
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
