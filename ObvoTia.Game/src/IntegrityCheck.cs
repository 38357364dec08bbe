/*
 * Builds a tree of CRC16 checksums from the files under Disk.SOFTDATA_PATH and compares it with a
 * JSON report stored in a serialized TextAsset. The check passes only when the two trees match.
 * Crawl walks the directory recursively into DiskEntriesContainer and SingleDiskEntry nodes.
 * CheckIntegrity deserializes the report and compares the trees with the overridden Equals
 * methods, which match entries by position and file entries by hash alone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using UnityEngine;

public class IntegrityCheck : MonoBehaviour
{
    [SerializeField] private TextAsset model;

    public Task CheckIntegrityAsync(Action<bool> callback)
    {
        return Task.Run(() =>
        {
            // The callback runs on a thread-pool thread, not on Unity's main thread.
            callback(CheckIntegrity());
        });
    }

    public bool CheckIntegrity()
    {
        // With no report there is nothing to compare against, so the check fails.
        if (model == null)
        {
            LowDebug.LogError($"Critical integrity check failure: No valid report to compare against.");
            return false;
        }

        try
        {
            // The crawled tree is the receiver, so its Equals runs; if the report deserializes to
            // null, the cast in Equals gives null and the result is false.
            return Crawl(Disk.SOFTDATA_PATH).Equals(JsonConvert.DeserializeObject<DiskEntriesContainer>(model.text, GetSettings()));
        }
        catch (Exception ex)
        {
            // Any exception, such as a missing directory or malformed JSON, is logged and counts
            // as a failed check.
            LowDebug.LogError(ex);
            return false;
        }
    }

    private static JsonSerializerSettings GetSettings()
    {
        // Auto type names let the report's IDiskEntry lists come back as concrete containers and
        // file entries.
        return new JsonSerializerSettings
        {
            SerializationBinder = new DefaultSerializationBinder(),
            TypeNameHandling = TypeNameHandling.Auto
        };
    }

    #region Data manipulation and entry types
    private static DiskEntriesContainer Crawl(string directoryPath)
    {
        // Entries keep the order this call returns, and the comparison is positional.
        var files = Directory.GetFileSystemEntries(directoryPath);

        List<IDiskEntry> entries = new List<IDiskEntry>();
        foreach (var file in files)
        {
            // Skipped .meta files change neither the count nor the positions of entries.
            if (file.EndsWith(".meta")) continue;

            if (File.Exists(file))
            {
                entries.Add(new SingleDiskEntry(Path.GetFileName(file), File.ReadAllBytes(file)));
            }
            else if (Directory.Exists(file))
            {
                entries.Add(Crawl(file));
            }
        }

        return new DiskEntriesContainer(Path.GetFileName(directoryPath), entries);
    }

    public interface IDiskEntry
    {
        string Name { get; set; }
    }

    [Serializable]
    public class DiskEntriesContainer : IDiskEntry
    {
        public string Name { get; set; }
        public List<IDiskEntry> Entries { get; set; } = new List<IDiskEntry>();

        public DiskEntriesContainer()
        {

        }

        public DiskEntriesContainer(string name, List<IDiskEntry> entries)
        {
            Entries = entries;
            Name = name;
        }

        public override bool Equals(object obj)
        {
            DiskEntriesContainer container = obj as DiskEntriesContainer;

            // For example, a report [a, b] against a disk [a, c] gives one match out of two, so
            // false. Container names are never compared.
            return container != null && container.Entries.Count == Entries.Count
                && container.Entries.Where((entry, index) => entry.Equals(Entries [index])).Count() == Entries.Count;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    [Serializable]
    public class SingleDiskEntry : IDiskEntry
    {
        public string Name { get; set; }
        public ushort Hash { get; set; }

        public SingleDiskEntry()
        {

        }

        public SingleDiskEntry(string name, byte[] contents)
        {
            // The CRC16 result fits in a ushort.
            Hash = DalnoVo.Cryptography.CRC16.ComputeChecksum(contents);
            Name = name;
        }

        public override bool Equals(object obj)
        {
            SingleDiskEntry entry = obj as SingleDiskEntry;
            // Names are ignored, so a renamed file with the same contents still matches.
            return entry != null && entry.Hash == Hash;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
    #endregion
}
