using System;
using JetBrains.Annotations;
using Octopus.Core.RelationalStorage;
using System.Security.Cryptography.X509Certificates;

namespace Octopus.Core.Features.MasterKey
{
    /// <summary>
    /// Handles the master key used for protecting sensitive data.
    /// </summary>
    public interface IMasterKeyService
    {
        /// <summary>
        /// Check whether the supplied master key decrypts the data in the database
        /// </summary>
        /// <param name="sqlServerManager">The database connection manager</param>
        /// <param name="masterKey">Master key from file</param>
        bool MasterKeyMatchesDatabase(ISqlServerManager sqlServerManager, byte[]? masterKey);

        /// <summary>
        /// Check whether the master key on file decrypts the data in the database
        /// </summary>
        /// <param name="sqlServerManager">The database connection manager</param>
        bool ExistingMasterKeyMatchesDatabase(ISqlServerManager sqlServerManager);

        /// <summary>
        /// Generates a new master key to use for protecting sensitive data. The key is returned to the caler
        /// and must be saved by them.
        /// This does not update the master key.
        /// </summary>
        /// <returns>New master key to use for encryption</returns>
        byte[] GenerateNewMasterKey();

        /// <summary>
        /// Gets the existing master key. If it does not exist, an error
        /// is thrown (cast to a <see cref="InvalidOperationException"/>)
        /// </summary>
        /// <returns>The existing key</returns>
        byte[] GetExistingMasterKey();

        /// <summary>
        /// Writes the master key to file for future server instances
        /// </summary>
        /// <param name="masterKey">The key to write</param>
        void SetMasterKey(byte[] masterKey);

        /// <summary>
        /// Decrypts and returns the database certificate
        /// </summary>
        /// <param name="sqlServerManager">The database connection manager</param>
        /// <param name="masterKey">Master key to use for decryption</param>
        /// <returns>The decrypted certificate</returns>
        [CanBeNull]
        X509Certificate2? GetCertificate(ISqlServerManager sqlServerManager, byte[]? masterKey);

        /// <summary>
        /// Replaces the master key encryption for the database certificate.
        /// The existing and new versions of the master key aren't required, since SQL
        /// can work it out: https://learn.microsoft.com/en-us/sql/relational-databases/security/encryption/alter-master-key-transact-sql#arguments
        /// </summary>
        /// <param name="newKey">The new master key to use</param>
        void UseLostMasterKeyEncryption(byte[] newKey);

        /// <summary>
        /// Rotates the master key used to encrypt the database certificate
        /// </summary>
        /// <param name="newKey">The new key to use</param>
        /// <param name="oldKey">The existing key to decrypt with</param>
        void UseRotateMasterKeyEncryption(byte[] newKey, byte[] oldKey);
    }

    /// <summary>
    /// Supplies new instances of <see cref="IRawRelationalTransaction"/> for master key operations.
    /// These should be fresh transactions that are committable
    /// </summary>
    public interface IMasterKeyTransactionProvider : IDisposable
    {
        /// <summary>
        /// Both transactions must be fresh and committable, as the interface summary requires.
        /// </summary>
        IRawRelationalTransaction ReadTransaction { get; }
        /// <summary>
        /// Writes go through their own transaction, separate from the one used for reads.
        /// </summary>
        IRawRelationalTransaction WriteTransaction { get; }
    }
}
