// Stand-in for the maker's DalnoVo.Cryptography library (not served by any registry): a 16-bit
// cyclic redundancy check, here the common CRC-16/ARC (reflected polynomial 0xA001, start 0).
// ComputeChecksumBytes gives the same value as two bytes, low byte first.

namespace DalnoVo.Cryptography {
    public static class CRC16 {
        private const ushort POLYNOMIAL = 0xA001;
        private static readonly ushort[] table = BuildTable();

        public static ushort ComputeChecksum(byte[] bytes) {
            ushort crc = 0;
            foreach (byte b in bytes) {
                crc = (ushort)((crc >> 8) ^ table[(byte)(crc ^ b)]);
            }
            return crc;
        }

        public static byte[] ComputeChecksumBytes(byte[] bytes) {
            ushort crc = ComputeChecksum(bytes);
            return new byte[] { (byte)(crc & 0xFF), (byte)(crc >> 8) };
        }

        private static ushort[] BuildTable() {
            var result = new ushort[256];
            for (ushort i = 0; i < 256; i++) {
                ushort value = 0;
                ushort temp = i;
                for (byte j = 0; j < 8; j++) {
                    if (((value ^ temp) & 0x0001) != 0) {
                        value = (ushort)((value >> 1) ^ POLYNOMIAL);
                    } else {
                        value >>= 1;
                    }
                    temp >>= 1;
                }
                result[i] = value;
            }
            return result;
        }
    }
}
