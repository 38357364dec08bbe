/*
 * Encodes and decodes per-car network state with a BinaryFormatter whose binder accepts only Info
 * and its member types. Outgoing states are numbered by a static counter that Info's constructor
 * reads and Encode raises. Decode deserializes on the receiving thread, then queues its checks and
 * the hand-off to Driver.AddCatchUpState onto Unity's main thread, where during the GO race step
 * each car's older states are dropped.
 */
using Networking;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;

namespace Networking.Controllers
{
    public class CarState : IController
    {

        [Serializable]
        public class Info : INetworkControllerInfo
        {
            public readonly byte id;
            /// <summary>
            /// Taken from the shared counter at construction, so an Info must be built before the
            /// Encode that raises the counter; two built between encodes carry the same number.
            /// </summary>
            public readonly ulong carStateNumber;

            /// <summary>
            /// Each member is nullable, so a state can leave any of them out.
            /// </summary>
            public SerializableVector3? angularVelocity;
            public SerializableVector3? velocity;
            public SerializableVector3? position;
            public SerializableQuaternion? rotation;

            public bool? isHorning;

            public TimeSpan? finishTime;

            public Info(byte id)
            {
                this.id = id;
                carStateNumber = lastCarState;
            }
        }

        BinaryFormatter bf = new BinaryFormatter { Binder = new ControllerInfoBinder(typeof(Info)) };
        static ulong lastCarState;

        /// <summary>
        /// Resets the outgoing counter and every remembered incoming number together, so states
        /// numbered from zero again aren't discarded as older.
        /// </summary>
        public void ClearCarStateCounters()
        {
            lastCarState = 0;
            lastCarStateFor.Clear();
            LowDebug.Log("Cleared all car states counters!");
        }

        public void Decode(byte[] data, IPAddress sender)
        {
            Info info;

            using (var ms = new MemoryStream(data))
            {
                info = (Info)bf.Deserialize(ms);
            }

            UnityMainThreadDispatcher.Instance().Enqueue(() =>
            {
                Driver c = Game.i.GetPlayer(info.id);

                if (!Game.i.isInGame)
                {
                    LowDebug.LogWarning("Received carstates but we are no longer in game, ignoring.");
                    return;
                }

                if (c == null)
                {
                    LowDebug.LogWarning("Received a carstate for player id " + info.id + " whos is NOT here");
                    return;
                }

                // The master accepts a car's state only from the address recorded for that player.
                if (Game.network.IsMaster && !c.remoteAddress.Equals(sender))
                {
                    LowDebug.LogError("Received info from the wrong remote identity for car " + info.id + "... cheating?\n" +
                        $"Expected {c.remoteAddress??null}, got {sender}");
                    return;
                }

                if (Game.race.raceStep == Race.ERaceStep.GO)
                {
                    if (!lastCarStateFor.ContainsKey(c.id))
                    {
                        lastCarStateFor.Add(c.id, info.carStateNumber);
                    }

                    // Equal numbers pass: with 7 last seen, state #5 is dropped and #7 or #8 kept;
                    // a car's first state sets its baseline, so it always passes.
                    if (info.carStateNumber < lastCarStateFor[c.id])
                    {
                        LowDebug.Log($"Discarded car state #{info.carStateNumber} (expected above {lastCarStateFor[c.id]})");
                        return;
                    }
                }

                // Outside GO no order check applies and any state overwrites the stored number.
                lastCarStateFor[c.id] = info.carStateNumber;

                c.AddCatchUpState(info);
            });
        }

        Dictionary<byte, ulong> lastCarStateFor = new Dictionary<byte, ulong>();

        public byte[] Encode(INetworkControllerInfo iinfo)
        {
            var info = (Info)iinfo;
            List<byte> l = new List<byte>();

            using (var ms = new MemoryStream())
            {
                bf.Serialize(ms, info);
                l.AddRange(ms.ToArray());
                lastCarState++;
            }

            return l.ToArray();
        }
    }
}
