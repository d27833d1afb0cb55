using System;
using System.IO;
using System.Text;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.MasterKey;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Features.MasterKey
{
    /// <summary>
    /// This is used when an accident occurs causing the loss of the master key without having an earlier key.
    /// It returns a constant string for decryption, the result being that any stored sensitive values will be replaced with that constant value.
    /// </summary>
    public class LostMasterKeyMasterKeyEncryption : IMasterKeyEncryption
    {
        /// <summary>
        /// Used only to encrypt; old ciphertext cannot be decrypted, because the key that made it
        /// is gone.
        /// </summary>
        private readonly byte[] masterKey;

        public LostMasterKeyMasterKeyEncryption(byte[] newKey)
        {
            // An empty key is rejected as well as null.
            if (newKey.IsNullOrEmpty())
                throw new ArgumentException("The Master Key should not be null.");
            masterKey = newKey;
        }

        public EncryptedBytes ToCiphertext(byte[] plaintext)
        {
            // New values are always encrypted with the new key, so anything saved after the reset
            // stays readable.
            return MasterKeyEncryption.ToCipherText(masterKey, plaintext, true);
        }

        /// <summary>
        /// The ciphertext is ignored; every stored secret reads back as the same constant bytes and
        /// is then saved again under the new key.
        /// </summary>
        public byte[] ToPlaintext(EncryptedBytes encrypted)
        {
            return Encoding.UTF8.GetBytes("LostMasterKey");
        }

        public Stream ReadAsCiphertext(Stream plaintext)
        {
            return MasterKeyEncryption.ReadAsCipherText(masterKey, plaintext);
        }

        public Stream ReadAsPlaintext(Stream ciphertext, bool leaveOpen = false)
        {
            // The stream version returns the same constant, so streamed secrets are scrubbed the
            // same way; the input stream is not read or closed.
            return new MemoryStream(Encoding.UTF8.GetBytes("LostMasterKey"));
        }

        public Stream WriteCiphertextTo(Stream stream, bool leaveOpen = false)
        {
            return MasterKeyEncryption.WriteCiphertextTo(masterKey, stream, leaveOpen);
        }
    }
}
