/*
 * Carries a player id that makes that driver horn in the menu and, on the master, is relayed to
 * every remote player. Decoding runs on the receiving thread; the lookup, sender check, horn and
 * relay run queued on Unity's main thread.
 */
using System;
using Networking;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;

namespace Networking.Controllers
{
    public class ChatMessage : IController
    {
        [Serializable]
        public class Info : INetworkControllerInfo
        {
            public readonly byte id;
            public Info(byte id)
            {
                this.id = id;
            }
        }

        BinaryFormatter bf = new BinaryFormatter { Binder = new ControllerInfoBinder(typeof(Info)) };

        public void Decode(byte[] data, IPAddress sender)
        {
            Info info;

            using (var ms = new MemoryStream(data))
            {
                info = (Info)bf.Deserialize(ms);
            }

            UnityMainThreadDispatcher.Instance().Enqueue(() =>
            {
                Driver driver = Game.i.GetPlayer(info.id);
                // The master only acts when the id names the player registered for the sending
                // address, so info naming another player is dropped; a null sender skips this
                // check.
                if (Game.network.IsMaster && sender != null)
                {
                    if(Game.i.GetRemotePlayer(sender) != driver)
                    {
                        return;
                    }
                }

                driver.MenuHorn();

                //now relay if we are master
                if (Game.network.IsMaster)
                {
                    // Every remote player gets the relay, including the one that sent it.
                    var remotePlayers = Game.i.Players.FindAll(o => o.IsRemote);
                    foreach (Driver remoteDriver in remotePlayers)
                    {
                        Game.network.Send(new NetworkMessage
                        {
                            controller = EController.CHAT_MESSAGE,
                            data = Encode(info)
                        }, remoteDriver.remoteAddress);
                    }
                }
            });
        }

        /// <summary>
        /// Re-encoding the decoded info gives the bytes sent onward when relaying.
        /// </summary>
        public byte[] Encode(INetworkControllerInfo iinfo)
        {
            var info = (Info)iinfo;
            List<byte> l = new List<byte>();

            using (var ms = new MemoryStream())
            {
                bf.Serialize(ms, info);
                l.AddRange(ms.ToArray());
            }

            return l.ToArray();
        }
    }
}
