using System;
using System.IO;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.MasterKey;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Features.MasterKey
{
    /// <summary>
    /// This is used when rotating a master key. It doesn't really behave differently to the legacy MasterKeyEncryption,
    /// but we need to make sure that we can decrypt the existing values with the original key, assuming it's set
    /// </summary>
    public class RotateMasterKeyMasterKeyEncryption : IMasterKeyEncryption
    {
        /// <summary>
        /// Reading always uses the original key and writing always uses the new key, so reading and
        /// saving each value moves it to the new key.
        /// </summary>
        private readonly byte[] originalMasterKey;
        private readonly byte[] newMasterKey;

        public RotateMasterKeyMasterKeyEncryption(byte[] newMasterKey, byte[] originalMasterKey)
        {
            // Both keys must be non-empty; a rotation with no original key cannot decrypt existing
            // values.
            if (newMasterKey.IsNullOrEmpty())
                throw new ArgumentException("The Master Key should not be null.", nameof(newMasterKey));
            if (originalMasterKey.IsNullOrEmpty())
                throw new ArgumentException("The Master Key should not be null.", nameof(originalMasterKey));
            this.originalMasterKey = originalMasterKey;
            this.newMasterKey = newMasterKey;
        }

        public EncryptedBytes ToCiphertext(byte[] plaintext)
        {
            return MasterKeyEncryption.ToCipherText(newMasterKey, plaintext, true);
        }

        /// <summary>
        /// Ciphertext already written with the new key cannot be read through this instance, so
        /// each value should be rotated only once.
        /// </summary>
        public byte[] ToPlaintext(EncryptedBytes encrypted)
        {
            return MasterKeyEncryption.ToPlaintext(originalMasterKey, encrypted);
        }

        public Stream ReadAsCiphertext(Stream plaintext)
        {
            return MasterKeyEncryption.ReadAsCipherText(newMasterKey, plaintext);
        }

        public Stream ReadAsPlaintext(Stream ciphertext, bool leaveOpen = false)
        {
            return MasterKeyEncryption.ReadAsPlaintext(originalMasterKey, ciphertext, leaveOpen);
        }

        public Stream WriteCiphertextTo(Stream stream, bool leaveOpen = false)
        {
            return MasterKeyEncryption.WriteCiphertextTo(newMasterKey, stream, leaveOpen);
        }
    }
}
