// Stand-in for the maker's DalnoVo.Cryptography library (not served by any registry): the hash
// algorithms a PrependHash step takes. SHA256 is .NET's System.Security.Cryptography SHA-256.
namespace DalnoVo.Cryptography.HashAlgorithms {
    public interface IHashAlgorithm {
        // Length of a hash in bytes.
        int HashSize { get; }
        byte[] ComputeHash(byte[] data);
    }

    public class SHA256 : IHashAlgorithm {
        public int HashSize => 32;

        public byte[] ComputeHash(byte[] data) {
            using (var sha = System.Security.Cryptography.SHA256.Create()) {
                return sha.ComputeHash(data);
            }
        }
    }
}
