// Stand-in for the maker's DalnoVo.Cryptography library (not served by any registry): a Chain step
// that writes the hash of the data before the data. Decode checks the hash and gives back the data,
// or throws InvalidDataException when they don't match (damaged data or a wrong key further on).
using System.IO;
using DalnoVo.Cryptography.HashAlgorithms;

namespace DalnoVo.Cryptography {
    public class PrependHash : IChainLink {
        private readonly IHashAlgorithm hash;

        public PrependHash(IHashAlgorithm hash) {
            this.hash = hash;
        }

        public void Encode(Stream input, Stream output) {
            byte[] data = ReadAll(input);
            byte[] sum = hash.ComputeHash(data);
            output.Write(sum, 0, sum.Length);
            output.Write(data, 0, data.Length);
        }

        public void Decode(Stream input, Stream output) {
            byte[] all = ReadAll(input);
            int size = hash.HashSize;
            if (all.Length < size) {
                throw new InvalidDataException("The data is shorter than its hash.");
            }
            byte[] data = new byte[all.Length - size];
            System.Array.Copy(all, size, data, 0, data.Length);
            byte[] sum = hash.ComputeHash(data);
            for (int i = 0; i < size; i++) {
                if (sum[i] != all[i]) {
                    throw new InvalidDataException("The data does not match its hash.");
                }
            }
            output.Write(data, 0, data.Length);
        }

        private static byte[] ReadAll(Stream input) {
            using (var ms = new MemoryStream()) {
                input.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
