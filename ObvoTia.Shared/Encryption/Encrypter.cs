using System.Security.Cryptography;
using System.Text;

namespace ObvoTia.Shared.Encryption
{
    /// <summary>
    /// RSA with the content server's key (.NET XML key format, as in KEYS.XML). What it encrypts,
    /// the holder of the private key reads with RSA OAEP (SHA-1).
    /// </summary>
    public static class Encrypter
    {
        private static RSACryptoServiceProvider rsa;

        public static bool isInitialized => rsa != null;

        /// <summary>
        /// Loads the key; with publicOnly, any private part in the XML is dropped.
        /// </summary>
        public static void Initialize(string keyXml, bool publicOnly)
        {
            RSACryptoServiceProvider provider = new RSACryptoServiceProvider();
            provider.FromXmlString(keyXml);
            if (publicOnly)
            {
                RSACryptoServiceProvider publicProvider = new RSACryptoServiceProvider();
                publicProvider.FromXmlString(provider.ToXmlString(false));
                provider = publicProvider;
            }
            rsa = provider;
        }

        public static string Serialize(bool includePrivate)
        {
            return rsa.ToXmlString(includePrivate);
        }

        /// <summary>
        /// RSA OAEP (SHA-1) of the UTF-8 text; one block, so at most 214 bytes with a 2048-bit key.
        /// </summary>
        public static byte[] Encrypt(string text)
        {
            return rsa.Encrypt(Encoding.UTF8.GetBytes(text), true);
        }
    }
}
