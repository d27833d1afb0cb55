/*
 * Encrypts and decrypts cookie data with a key derived from the master key through a fixed salt.
 * The derivation runs once, in the constructor, and every method forwards unchanged to the
 * resulting encryption, so these calls never touch the master key directly.
 */
using System.IO;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Security.MasterKey
{
    internal class CookieKeyEncryption : ICookieKeyEncryption
    {
        /// <summary>
        /// Salt handed to GetDerivedKey; existing cookie ciphertext can only be read back with a
        /// key derived from the same salt and master key.
        /// </summary>
        static readonly byte[] PasswordPaddingSalt = "OctopusCookie"u8.ToArray();
        readonly IMasterKeyEncryption keyEncryption;

        public CookieKeyEncryption(IDerivableKey derivableKey)
        {
            keyEncryption = derivableKey.GetDerivedKey(PasswordPaddingSalt);
        }

        public EncryptedBytes ToCiphertext(byte[] plaintext)
        {
            return keyEncryption.ToCiphertext(plaintext);
        }

        public byte[] ToPlaintext(EncryptedBytes encrypted)
        {
            return keyEncryption.ToPlaintext(encrypted);
        }

        public Stream ReadAsCiphertext(Stream plaintext)
        {
            return keyEncryption.ReadAsCiphertext(plaintext);
        }

        public Stream ReadAsPlaintext(Stream ciphertext, bool leaveOpen = false)
        {
            return keyEncryption.ReadAsPlaintext(ciphertext, leaveOpen);
        }

        public Stream WriteCiphertextTo(Stream stream, bool leaveOpen = false)
        {
            return keyEncryption.WriteCiphertextTo(stream, leaveOpen);
        }
    }
}
