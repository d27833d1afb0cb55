using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Octopus.Core.Configuration;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Security.MasterKey
{
    /// <summary>
    /// Encrypts with the master key kept in the server's configuration, or with a key given directly
    /// or drawn from a password (export and import files). The configured key is read at each use, so
    /// a key set after this instance was built is the one used.
    /// </summary>
    public class StoredMasterKeyEncryption : IMasterKeyEncryption, IDerivableKey
    {
        const int PasswordKeyIterations = 100_000;
        static readonly byte[] PasswordKeySalt = Encoding.UTF8.GetBytes("StoredMasterKeyEncryption.FromPassword");

        readonly Func<byte[]> key;
        readonly bool forceDetectable;

        public StoredMasterKeyEncryption(IMasterKey masterKey)
            : this(() => masterKey.MasterKey, true)
        {
        }

        public StoredMasterKeyEncryption(byte[] key, bool forceDetectable = false)
            : this(() => key, forceDetectable)
        {
            if (key == null || key.Length == 0)
                throw new ArgumentException("The Master Key should not be null.", nameof(key));
        }

        StoredMasterKeyEncryption(Func<byte[]> key, bool forceDetectable)
        {
            this.key = key;
            this.forceDetectable = forceDetectable;
        }

        /// <summary>
        /// The same password always gives the same key, so what one side exports with a password the
        /// other side reads with it.
        /// </summary>
        public static StoredMasterKeyEncryption FromPassword(string password, bool forceDetectable = false)
        {
            if (string.IsNullOrEmpty(password))
                throw new ArgumentException("A password is required.", nameof(password));
            var derived = Rfc2898DeriveBytes.Pbkdf2(password, PasswordKeySalt, PasswordKeyIterations, HashAlgorithmName.SHA256, 32);
            return new StoredMasterKeyEncryption(derived, forceDetectable);
        }

        byte[] Key => key() ?? throw new InvalidOperationException("No Master Key has been configured.");

        public EncryptedBytes ToCiphertext(byte[] plaintext) => MasterKeyEncryption.ToCiphertext(Key, plaintext, forceDetectable);

        public byte[] ToPlaintext(EncryptedBytes encrypted) => MasterKeyEncryption.ToPlaintext(Key, encrypted);

        public Stream ReadAsCiphertext(Stream plaintext) => MasterKeyEncryption.ReadAsCiphertext(Key, plaintext);

        public Stream ReadAsPlaintext(Stream ciphertext, bool leaveOpen = false) => MasterKeyEncryption.ReadAsPlaintext(Key, ciphertext, leaveOpen);

        public Stream WriteCiphertextTo(Stream stream, bool leaveOpen = false) => MasterKeyEncryption.WriteCiphertextTo(Key, stream, leaveOpen);

        /// <summary>
        /// The derived key is HMAC-SHA256 of the salt under this key: the same salt gives the same key.
        /// </summary>
        public IMasterKeyEncryption GetDerivedKey(byte[] salt)
        {
            var derived = HMACSHA256.HashData(Key, salt);
            return new StoredMasterKeyEncryption(derived, forceDetectable);
        }
    }
}
