using System;
using System.Collections.Generic;
using UnityEngine;

using ICSharpCode.SharpZipLib.Zip;
using DalnoVo.Cryptography;
using ObvoTia.Shared;
using Newtonsoft.Json;
using Steamworks;
using Broadcast.Client;

[Serializable]
public class Sounds : List<Sound>, ISerializationCallbackReceiver {

    /// <summary>
    /// We are hardcopying this list because we never want to change the list after its done being built
    /// </summary>
    [Serializable]
    public struct SerializableSounds {
        public Sound[] list;
        public int childCount;
    }

    public SerializableSounds serializableSounds;

    /// <summary>
    /// Rebuilds the live list from the stored array copy, clearing first so that repeated
    /// deserialization cannot duplicate entries.
    /// </summary>
    public void OnAfterDeserialize() {
        Clear();

        foreach (Sound sound in serializableSounds.list) {
            Add(sound);
        }
    }

    public void OnBeforeSerialize() {
        // Only the array copy is written, so it is refreshed from the live list just before every
        // write.
        serializableSounds.list = ToArray();
        serializableSounds.childCount = Count;
    }

}
