// Stand-in for the maker's DalnoVo.Cryptography library (not served by any registry): AES
// encryption with a key given as a string, usable alone (string <-> bytes) or as a Chain step
// (stream -> stream). The 256-bit key is the SHA-256 of the string's UTF-8 bytes; each encoding
// uses AES-CBC with PKCS7 padding and a fresh random 16-byte IV written before the ciphertext.
// Data that can't be decrypted (too short, wrong key, damaged) throws AESCryptographyOperationException.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace DalnoVo.Cryptography {
    public class AES : IChainLink {
        public class AESCryptographyOperationException : Exception {
            public AESCryptographyOperationException(string message, Exception inner) : base(message, inner) { }
        }

        private const int IV_SIZE = 16;
        private readonly byte[] key;

        public AES(string key) {
            using (var sha = System.Security.Cryptography.SHA256.Create()) {
                this.key = sha.ComputeHash(Encoding.UTF8.GetBytes(key ?? ""));
            }
        }

        public byte[] Encode(string text) {
            using (var input = new MemoryStream(Encoding.UTF8.GetBytes(text)))
            using (var output = new MemoryStream()) {
                Encode(input, output);
                return output.ToArray();
            }
        }

        public string Decode(byte[] data) {
            using (var input = new MemoryStream(data))
            using (var output = new MemoryStream()) {
                Decode(input, output);
                return Encoding.UTF8.GetString(output.ToArray());
            }
        }

        public void Encode(Stream input, Stream output) {
            using (Aes aes = Aes.Create()) {
                aes.Key = key;
                aes.GenerateIV();
                output.Write(aes.IV, 0, IV_SIZE);
                using (var encryptor = aes.CreateEncryptor())
                using (var crypto = new CryptoStream(output, encryptor, CryptoStreamMode.Write, true)) {
                    input.CopyTo(crypto);
                }
            }
        }

        public void Decode(Stream input, Stream output) {
            byte[] iv = new byte[IV_SIZE];
            int read = 0;
            int n;
            while (read < IV_SIZE && (n = input.Read(iv, read, IV_SIZE - read)) > 0) {
                read += n;
            }
            if (read < IV_SIZE) {
                throw new AESCryptographyOperationException("The data is too short to hold an IV.", null);
            }
            try {
                using (Aes aes = Aes.Create()) {
                    aes.Key = key;
                    aes.IV = iv;
                    using (var decryptor = aes.CreateDecryptor())
                    using (var crypto = new CryptoStream(input, decryptor, CryptoStreamMode.Read, true)) {
                        crypto.CopyTo(output);
                    }
                }
            } catch (CryptographicException e) {
                throw new AESCryptographyOperationException("The data could not be decrypted: " + e.Message, e);
            }
        }
    }
}
