/*
 * Keeps the current signing keys in memory behind a reader-writer lock, so queries can run
 * together while Initialize replaces the whole set. Until Initialize runs, the list is empty. Each
 * query copies matching keys into new public or private key records.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Octopus.Core.Model.Signing;

namespace Octopus.Core.Infrastructure.Signing
{
    public class SigningKeyCache : ISigningKeyCache
    {
        readonly List<SigningKey> keys = new List<SigningKey>();
        readonly ReaderWriterLockSlim readerWriterLock = new ReaderWriterLockSlim();
        
        public PrivateSigningKey GetPrivateKeyForSigning()
        {
            // First in is used for signing.
            readerWriterLock.EnterReadLock();
            try
            {
                // Keys are scanned in the order given to Initialize: with [A expired, B activated,
                // C activated], B signs. If no key is both activated and unexpired, First throws
                // InvalidOperationException.
                return keys.First(x => x.IsActivated() && !x.IsExpired()).ToPrivateSigningKey();
            }
            finally
            {
                readerWriterLock.ExitReadLock();
            }
        }

        public IReadOnlyCollection<PublicSigningKey> GetPublicKeysForValidation()
        {
            // For validation, we return all the keys, since there may be tokens signed with an older key
            // that have not yet expired but need to be accessible
            readerWriterLock.EnterReadLock();
            try
            {
                // ToList runs inside the lock, so enumeration finishes before the lock is
                // released.
                return keys
                    .Select(key => key.ToPublicSigningKey())
                    .ToList();
            }
            finally
            {
                readerWriterLock.ExitReadLock();
            }
        }

        public IReadOnlyCollection<PublicSigningKey> GetUnexpiredPublicKeysForValidation()
        {
            readerWriterLock.EnterReadLock();
            try
            {
                return keys
                    .Where(x => !x.IsExpired())
                    .Select(key => key.ToPublicSigningKey())
                    .ToList();
            }
            finally
            {
                readerWriterLock.ExitReadLock();
            }
        }

        public void Initialize(IReadOnlyCollection<SigningKey> signingKeys)
        {
            readerWriterLock.EnterWriteLock();
            try
            {
                // Clear and AddRange happen under one write lock, so readers see either the old
                // set or the new one, never a mix.
                keys.Clear();
                keys.AddRange(signingKeys);
            }
            finally
            {
                readerWriterLock.ExitWriteLock();
            }
        }
    }
}
