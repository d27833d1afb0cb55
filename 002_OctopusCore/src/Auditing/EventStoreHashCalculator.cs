using System;
using System.IO;
using System.Security.Cryptography;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.MasterKey;

namespace Octopus.Core.Auditing
{
    /// <summary>
    /// Implements the encryption interface only so it can be used where secrets are serialised; it
    /// hashes one way and cannot decrypt.
    /// </summary>
    public class EventStoreHashCalculator : IMasterKeyEncryption
    {
        private readonly byte[] salt;

        public EventStoreHashCalculator(byte[] salt = null)
        {
            // Without a salt, each instance makes its own random one, so hashes from different
            // instances are not comparable.
            this.salt = salt ?? GenerateSalt();
        }

        private static byte[] GenerateSalt()
        {
            using var rng = RandomNumberGenerator.Create();
            var data = new byte[12]; // the same size as our current chacha20poly1305 nonce
            rng.GetBytes(data);

            return data;
        }

        public EncryptedBytes ToCiphertext(byte[] plaintext)
        {
            // A slow salted derivation rather than a plain hash, so weak secrets can't be guessed
            // quickly from the audit trail. The salt is stored alongside the hash, so equal secrets
            // give equal hashes only under the same salt.
            var hash = Rfc2898DeriveBytes.Pbkdf2(plaintext, salt, 10000, HashAlgorithmName.SHA256, 20);
            return new EncryptedBytes(hash, salt);
        }

        public Stream WriteCiphertextTo(Stream stream, bool leaveOpen = false)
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

        public Stream ReadAsPlaintext(Stream ciphertext, bool leaveOpen = false)
        {
            throw NotSupported();
        }

        private NotSupportedException NotSupported()
        {
            return new NotSupportedException($"{GetType().Name} does not support unencrypting hashed data. This implementation is used to calculate a hash for things like audit events which should never be unencrypted.");
        }
    }
}
