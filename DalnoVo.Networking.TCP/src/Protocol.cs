using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace DalnoVo.Networking.TCP {
    public class Protocol {
        public const byte LENGTH_BUFFER_SIZE = 4;
        
        /// <summary>
        /// This class handles dynamic length-based reading of the TCP protocol, and should always be used in conjunction with .Write()
        /// </summary>
        public static byte[] Read(NetworkStream netStream) {
            byte[] lengthBuffer = new byte[LENGTH_BUFFER_SIZE];
            int lengthRead = 0;
            // The stream may return fewer bytes than asked, so keep reading until all four prefix
            // bytes arrive.
            while (lengthRead < lengthBuffer.Length) {
                int readAmount = netStream.Read(lengthBuffer, lengthRead, lengthBuffer.Length - lengthRead);
                // Zero bytes means the peer closed, and the empty array returned looks the same as
                // a zero-length message.
                if (readAmount == 0) return new byte[0];
                lengthRead    += readAmount;
            }
                
            // Byte order follows the machine, as in Write, so both ends must share endianness.
            uint dataLength = BitConverter.ToUInt32(lengthBuffer, 0);
            int readTotal   = 0;
            List<byte> data = new List<byte>();

            while (readTotal < dataLength) {
                int readSize   = Math.Min(1024, (int)dataLength - readTotal);
                byte[] buffer  = new byte[readSize];
                int readAmount = netStream.Read(buffer, 0, readSize);
                if (readAmount == 0) return new byte[0];
                readTotal     += readAmount;

                // Copy only the bytes actually read, since a read may fill part of the buffer.
                byte[] trimmed = new byte[readAmount];
                Array.Copy(buffer, trimmed, readAmount);
                data.AddRange(trimmed);
            }

            return data.ToArray();
        }

        /// <summary>
        /// This class handles dynamic length-based writing of the TCP protocol, and should always be preceeding Read()
        /// </summary>
        public static void Write(NetworkStream stream, byte[] data) {
            lock (stream) { // This is important to make sure two messages do not accidentally trample;
                stream.Write(BitConverter.GetBytes(Convert.ToUInt32(data.Length)), 0, LENGTH_BUFFER_SIZE);
                stream.Write(data, 0, data.Length);
            }
        }
    }
}
