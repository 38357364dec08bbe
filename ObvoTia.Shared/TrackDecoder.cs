using System;
using System.IO;
using System.Text;

namespace ObvoTia.Shared
{
    /// <summary>
    /// Writes and reads track files. A track file is its PNG screenshot, untouched, followed by the
    /// track data, so the whole file still loads as a picture:
    /// <code>
    /// PNG (signature .. IEND chunk)
    /// "OTRK" | version (byte, 11)
    /// isProtected (byte)                                 at PNG end + 5, flipped in place
    /// onlineID (4 ASCII bytes, NUL-padded, all NUL = none) at PNG end + 6
    /// id (16) | validity | lightSetting | environment | rotation | containsCustomTrackparts (bytes)
    /// createTime (Int64, DateTime.ToBinary) | trackName | author (length-prefixed UTF-8)
    /// leaderboard: count (byte), then count x { FinishTime (double, ms), ScoreHolder (string) }
    /// ---- ParseHeaders stops here ----
    /// elements: count (UInt16), then count x { id, rotation, x, y, z } (bytes)
    /// custom elements, only when containsCustomTrackparts: count (UInt16), then count x { id (string), rotation, x, y, z }
    /// demo: length (Int32, 0 = none), then its bytes
    /// </code>
    /// Multi-byte numbers are little-endian (BinaryWriter).
    /// </summary>
    public static class TrackDecoder
    {
        public const byte VERSION = 11;

        private static readonly byte[] PNG_SIGNATURE = { 137, 80, 78, 71, 13, 10, 26, 10 };
        private static readonly byte[] MAGIC = Encoding.ASCII.GetBytes("OTRK");
        private const int PROTECTION_OFFSET = 5;
        private const int ONLINE_ID_LENGTH = 4;

        /// <summary>
        /// Every read of a file that is not a whole track gives this.
        /// </summary>
        public class DecodingErrorException : Exception
        {
            public DecodingErrorException(string message, Exception innerException = null) : base(message, innerException) { }
        }

        public static byte[] SerializeTrack(byte[] png, SerializationReadyTrack track)
        {
            TrackInfo info = track.trackInfo;
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                writer.Write(png);
                writer.Write(MAGIC);
                writer.Write(VERSION);
                writer.Write(info.isProtected);

                byte[] onlineID = new byte[ONLINE_ID_LENGTH];
                string code = info.onlineID ?? string.Empty;
                Encoding.ASCII.GetBytes(code, 0, Math.Min(code.Length, ONLINE_ID_LENGTH), onlineID, 0);
                writer.Write(onlineID);

                writer.Write(info.id.ToByteArray());
                writer.Write((byte)info.validity);
                writer.Write((byte)info.lightSetting);
                writer.Write((byte)info.environment);
                writer.Write(info.rotation);
                writer.Write(info.containsCustomTrackparts);
                writer.Write(info.createTime.ToBinary());
                writer.Write(info.trackName);
                writer.Write(info.author);

                writer.Write((byte)info.GetNonEmptyScoresCount());
                foreach (TrackInfo.Record record in info.leaderboard)
                {
                    if (!record.IsEmpty)
                    {
                        writer.Write(record.FinishTime);
                        writer.Write(record.ScoreHolder);
                    }
                }

                // The game hands over one element per grid cell; empty cells (id 0 or "") are
                // not written, so a file only holds placed parts.
                var elements = track.trackElements.FindAll(o => o.id != 0);
                writer.Write((ushort)elements.Count);
                foreach (TrackElement element in elements)
                {
                    writer.Write(element.id);
                    writer.Write(element.rotation);
                    writer.Write(element.x);
                    writer.Write(element.y);
                    writer.Write(element.z);
                }

                if (info.containsCustomTrackparts)
                {
                    var customElements = track.customTrackElements.FindAll(o => !string.IsNullOrEmpty(o.id));
                    writer.Write((ushort)customElements.Count);
                    foreach (CustomTrackElement element in customElements)
                    {
                        writer.Write(element.id);
                        writer.Write(element.rotation);
                        writer.Write(element.x);
                        writer.Write(element.y);
                        writer.Write(element.z);
                    }
                }

                writer.Write(track.encryptedDemo?.Length ?? 0);
                if (track.encryptedDemo != null)
                {
                    writer.Write(track.encryptedDemo);
                }

                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Reads the track's headers only (no parts, no demo).
        /// </summary>
        public static TrackInfo ParseHeaders(byte[] data)
        {
            return Decode(data, ReadHeaders);
        }

        public static SerializationReadyTrack DeserializeTrack(byte[] data)
        {
            return Decode(data, reader =>
            {
                SerializationReadyTrack track = new SerializationReadyTrack();
                track.trackInfo = ReadHeaders(reader);

                ushort count = reader.ReadUInt16();
                for (int i = 0; i < count; i++)
                {
                    track.trackElements.Add(new TrackElement(reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), reader.ReadByte()));
                }

                if (track.trackInfo.containsCustomTrackparts)
                {
                    count = reader.ReadUInt16();
                    for (int i = 0; i < count; i++)
                    {
                        track.customTrackElements.Add(new CustomTrackElement(reader.ReadString(), reader.ReadByte(), reader.ReadByte(), reader.ReadByte(), reader.ReadByte()));
                    }
                }

                int demoLength = reader.ReadInt32();
                if (demoLength < 0 || demoLength > reader.BaseStream.Length - reader.BaseStream.Position)
                {
                    throw new DecodingErrorException("Demo length " + demoLength + " runs past the end of the file");
                }
                if (demoLength > 0)
                {
                    track.encryptedDemo = reader.ReadBytes(demoLength);
                }

                return track;
            });
        }

        /// <summary>
        /// Sets the protection (pin) flag in the file's bytes, in place.
        /// </summary>
        public static void SetTrackProtection(byte[] data, bool isProtected)
        {
            data[FindTrackData(data) + PROTECTION_OFFSET] = (byte)(isProtected ? 1 : 0);
        }

        private static T Decode<T>(byte[] data, Func<BinaryReader, T> read)
        {
            try
            {
                int start = FindTrackData(data);
                using (BinaryReader reader = new BinaryReader(new MemoryStream(data, start, data.Length - start), Encoding.UTF8))
                {
                    return read(reader);
                }
            }
            catch (DecodingErrorException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new DecodingErrorException("The track data is cut or malformed", e);
            }
        }

        private static TrackInfo ReadHeaders(BinaryReader reader)
        {
            reader.ReadBytes(MAGIC.Length);
            TrackInfo info = new TrackInfo();
            info.version = reader.ReadByte();
            if (info.version != VERSION)
            {
                throw new DecodingErrorException("Unknown track version " + info.version);
            }

            info.isProtected = reader.ReadBoolean();
            info.onlineID = Encoding.ASCII.GetString(ReadExactly(reader, ONLINE_ID_LENGTH)).TrimEnd('\0');
            info.id = new Guid(ReadExactly(reader, 16));
            info.validity = (TrackInfo.EValidity)reader.ReadByte();
            info.lightSetting = (TrackInfo.ELightSettingType)reader.ReadByte();
            info.environment = (TrackInfo.EEnvironmentType)reader.ReadByte();
            info.rotation = reader.ReadByte();
            info.containsCustomTrackparts = reader.ReadBoolean();
            info.createTime = DateTime.FromBinary(reader.ReadInt64());
            info.trackName = reader.ReadString();
            info.author = reader.ReadString();

            byte records = reader.ReadByte();
            if (records > info.leaderboard.Length)
            {
                throw new DecodingErrorException(records + " leaderboard records do not fit in " + info.leaderboard.Length + " ranks");
            }
            for (int i = 0; i < records; i++)
            {
                info.leaderboard[i] = new TrackInfo.Record(reader.ReadDouble(), reader.ReadString());
            }

            return info;
        }

        private static byte[] ReadExactly(BinaryReader reader, int count)
        {
            byte[] bytes = reader.ReadBytes(count);
            if (bytes.Length != count)
            {
                throw new EndOfStreamException();
            }
            return bytes;
        }

        /// <summary>
        /// Walks the PNG's chunks up to IEND and returns where the track data starts, checking that
        /// it begins with the track magic.
        /// </summary>
        private static int FindTrackData(byte[] data)
        {
            if (data == null || data.Length < PNG_SIGNATURE.Length || !StartsWith(data, 0, PNG_SIGNATURE))
            {
                throw new DecodingErrorException("Not a PNG file");
            }

            long position = PNG_SIGNATURE.Length;
            while (true)
            {
                if (position + 8 > data.Length)
                {
                    throw new DecodingErrorException("The PNG ends before its IEND chunk");
                }
                long length = (uint)(data[position] << 24 | data[position + 1] << 16 | data[position + 2] << 8 | data[position + 3]);
                bool isEnd = Encoding.ASCII.GetString(data, (int)position + 4, 4) == "IEND";
                position += 12 + length;
                if (isEnd)
                {
                    break;
                }
            }

            if (position + PROTECTION_OFFSET + 1 > data.Length || !StartsWith(data, (int)position, MAGIC))
            {
                throw new DecodingErrorException("No track data after the PNG");
            }
            return (int)position;
        }

        private static bool StartsWith(byte[] data, int offset, byte[] prefix)
        {
            for (int i = 0; i < prefix.Length; i++)
            {
                if (data[offset + i] != prefix[i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
