/*
 * Implements IMasterKeyEncryption one way only. ToCiphertext derives a 20-byte PBKDF2-SHA256 value
 * from the plaintext and the instance's salt. Every decrypting and stream method throws
 * NotSupportedException. The salt is fixed at construction: either the caller's bytes or 12 random
 * bytes.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.MasterKey;

namespace CalvaDor.Auditing
{
    public class EventStoreHashCalculator : IMasterKeyEncryption
    {
        readonly byte[] salt;

        public EventStoreHashCalculator(byte[] salt = null)
        {
            // One salt per instance, so values hashed by the same calculator can be compared with
            // each other.
            this.salt = salt ?? GenerateSalt();
        }

        static byte[] GenerateSalt()
        {
            using (var generator = RandomNumberGenerator.Create())
            {
                var salt = new byte[12];
                generator.GetBytes(salt);
                return salt;
            }
        }

        public EncryptedBytes ToCiphertext(byte[] plaintext)
        {
            // A slow salted derivation rather than a plain hash, so weak secrets can't be guessed
            // quickly from the audit log; equal secrets hash alike only under the same salt.
            var hash = Rfc2898DeriveBytes.Pbkdf2(plaintext, salt, 10000, HashAlgorithmName.SHA256, 20);
            // The salt is returned alongside the hash in the EncryptedBytes result.
            return new EncryptedBytes(hash, salt);
        }

        public Stream WriteCiphertextTo(Stream stream)
        {
            throw NotSupported();
        }

        public byte[] ToPlaintext(EncryptedBytes encrypted)
        {
            throw NotSupported();
        }

        public Stream ReadAsCiphertext(Stream plaintext)
        {
            throw NotSupported();
        }

        public Stream ReadAsPlaintext(Stream ciphertext)
        {
            throw NotSupported();
        }

        NotSupportedException NotSupported()
        {
            return new NotSupportedException(
                string.Format("{0} does not support unencrypting hashed data. This implementation is used to calculate a hash for things like audit events which should never be unencrypted.", GetType().Name));
        }
    }
}
