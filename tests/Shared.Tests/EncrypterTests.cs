/*
 * Initializes the encrypter with a full RSA key pair and checks that its public-only serialization
 * has no private exponent. It also checks that text with non-ASCII characters, once encrypted,
 * decrypts with OAEP under the private key to the same UTF-8 string.
 */
using System.Security.Cryptography;
using System.Text;
using ObvoTia.Shared.Encryption;
using Xunit;

namespace Shared.Tests
{
    public class EncrypterTests
    {
        [Fact]
        public void PrivateKeyHolderReadsWhatThePublicKeyEncrypts()
        {
            using (RSACryptoServiceProvider server = new RSACryptoServiceProvider(2048))
            {
                Encrypter.Initialize(server.ToXmlString(true), true);

                Assert.DoesNotContain("<D>", Encrypter.Serialize(false));
                byte[] encrypted = Encrypter.Encrypt("token~3 ñ");
                Assert.Equal("token~3 ñ", Encoding.UTF8.GetString(server.Decrypt(encrypted, true)));
            }
        }
    }
}
