/*
 * Keep-alive controller: Encode serializes an empty Info with a BinaryFormatter, and Decode only
 * logs the sender's address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;

namespace Networking.Controllers
{
    public class Alive : IController
    {
        [Serializable]
        public class Info : INetworkControllerInfo { }

        BinaryFormatter bf = new BinaryFormatter();

        public void Decode(byte[] data, IPAddress sender)
        {
            LowDebug.Log("Received ALIVE packet from " + sender);
        }

        public byte[] Encode(INetworkControllerInfo iinfo)
        {
            // An info that isn't this controller's Info throws InvalidCastException; because Info
            // has no fields, the bytes carry only type data.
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
