/*
 * Pass-through master key and cookie encryption: bytes and streams come back unchanged.
 * ToCiphertext wraps the plaintext as ciphertext with an empty second array, and ToPlaintext
 * returns those ciphertext bytes as they are.
 */
using System.IO;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Security.MasterKey
{
    public class NoEncryption : IMasterKeyEncryption, ICookieKeyEncryption
    {
        public EncryptedBytes ToCiphertext(byte[] plaintext)
        {
            return new EncryptedBytes(plaintext, new byte[] {});
        }

        public byte[] ToPlaintext(EncryptedBytes encrypted)
        {
            return encrypted.Ciphertext;
        }

        public Stream ReadAsCiphertext(Stream plaintext)
        {
            return plaintext;
        }

        /// <summary>
        /// leaveOpen has no effect because no wrapper stream is created.
        /// </summary>
        public Stream ReadAsPlaintext(Stream ciphertext, bool leaveOpen = false)
        {
            return ciphertext;
        }

        public Stream WriteCiphertextTo(Stream stream, bool leaveOpen = false)
        {
            return stream;
        }
    }
}
