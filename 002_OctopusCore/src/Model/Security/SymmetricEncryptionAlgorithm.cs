/*
 * Implements encryption and decryption for any symmetric cipher a subclass builds from a salt.
 * Every Encrypt call draws a new 32-byte random salt, encodes the text as UTF-8, and returns the
 * cipher bytes with that salt. Decrypt needs the same salt back to rebuild the same cipher.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Octopus.Core.Model.Security
{
    public abstract class SymmetricEncryptionAlgorithm : EncryptionAlgorithm
    {
        static readonly Encoding Encoding = Encoding.UTF8;

        protected abstract SymmetricAlgorithm CreateAlgorithm(byte[] salt);

        public override EncryptResult Encrypt(string plainText)
        {
            var salt = CreateSalt();
            var bytes = Encoding.GetBytes(plainText);

            using (var algo = CreateAlgorithm(salt))
            using (var stream = new MemoryStream())
            using (var encryptor = algo.CreateEncryptor())
            {
                // The CryptoStream is disposed before ToArray so that its final padded block is
                // flushed; reading earlier would drop the last block. With AES, 6 UTF-8 bytes give
                // 16 cipher bytes and 16 bytes give 32.
                using (var crypto = new CryptoStream(stream, encryptor, CryptoStreamMode.Write))
                {
                    crypto.Write(bytes, 0, bytes.Length);
                }

                return new EncryptResult(stream.ToArray(), salt);
            }
        }

        public override string Decrypt(byte[] cipherText, byte[] salt)
        {
            using (var algo = CreateAlgorithm(salt))
            using (var stream = new MemoryStream())
            using (var decryptor = algo.CreateDecryptor())
            {
                // The same flush rule as Encrypt applies here: the last block and its padding are
                // processed only when this stream is disposed.
                using (var crypto = new CryptoStream(stream, decryptor, CryptoStreamMode.Write))
                {
                    crypto.Write(cipherText, 0, cipherText.Length);
                }

                return Encoding.GetString(stream.ToArray());
            }
        }

        static byte[] CreateSalt()
        {
            var salt = new byte[32];
            using (var generator = new RNGCryptoServiceProvider())
            {
                generator.GetBytes(salt);
            }

            return salt;
        }
    }
}
