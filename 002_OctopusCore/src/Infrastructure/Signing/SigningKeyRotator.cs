/*
 * Manages stored signing keys, which move from pending (unactivated) to activated, then expired,
 * then revoked by being removed from the store. RotateIfRequired is the automatic path and is
 * skipped when keys are hosted externally. GeneratePendingSigningKey and ActivatePendingSigningKey
 * form a two-step manual path, and ForceRotate replaces keys at once. Each path that changes keys
 * publishes SigningKeysUpdatedEvent through the mediator.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Signing.MessageContracts;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Signing;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using Octopus.Time;
using Serilog;

namespace Octopus.Core.Infrastructure.Signing
{
    public class SigningKeyRotator : ISigningKeyRotator
    {
        readonly IMediator mediator;
        readonly IDocumentStore<SigningKey, SigningKeyId> signingKeyDocumentStore;
        readonly ISigningKeyConfigurationStore signingKeysConfigurationStore;
        readonly ISigningKeyCreator signingKeyCreator;
        readonly IClock clock;
        readonly ILogger logger;
        readonly IEventStore eventStore;

        public SigningKeyRotator(IMediator mediator,
            IDocumentStore<SigningKey, SigningKeyId> signingKeyDocumentStore,
            ISigningKeyConfigurationStore signingKeysConfigurationStore,
            ISigningKeyCreator signingKeyCreator,
            IClock clock,
            ILogger logger,
            IEventStore eventStore)
        {
            this.mediator = mediator;
            this.signingKeyDocumentStore = signingKeyDocumentStore;
            this.signingKeysConfigurationStore = signingKeysConfigurationStore;
            this.signingKeyCreator = signingKeyCreator;
            this.clock = clock;
            this.logger = logger;
            this.eventStore = eventStore;
        }

        public async Task RotateIfRequired(CancellationToken cancellationToken)
        {
            if (signingKeysConfigurationStore.GetPublicKeyHostingLocation() == PublicKeyHostingLocation.External)
            {
                logger.Debug("Public keys are being hosted externally. Skipping...");
                return;
            }
            
            // One snapshot drives every later step, so keys created during this run are not in it.
            var existingKeys = await signingKeyDocumentStore.Query().ToListAsync(cancellationToken);

            if (existingKeys.Count == 0)
            {
                logger.Warning("No signing keys found. Skipping...");
                return;
            }

            // The first non-expired key in query order is treated as current. If it is pending,
            // ShouldExpireSigningKey returns true for it, so a fresh activated key is created.
            var signingKey = existingKeys.Where(x => !x.IsExpired()).FirstOrDefault();
            
            if (signingKey == null)
            {
                logger.Warning("All signing keys are expired. Skipping...");
                return;
            }

            var (newKeySigningKey, newKey) = await RotateSigningKeyIfRequired(signingKey, cancellationToken);
            // After a rotation this is the new key, which is absent from the snapshot. The old
            // current key is then no longer excluded below and gets expired.
            signingKey = newKeySigningKey;
            
            // Expires every other live key that is pending or older than the expire-after days.
            // The current key is kept.
            var expiredCount = await ExpireSigningKeys(existingKeys
                .Where(x => x.Id != signingKey.Id)
                .Where(ShouldExpireSigningKey), cancellationToken);
            
            // Removes only keys that have been expired for at least the revoke-after days. Keys
            // expired more recently stay, unlike in ActivatePendingSigningKey.
            var revokedCount = await RevokeSigningKeys(existingKeys
                .Where(ShouldRevokeExpiredSigningKey), cancellationToken);

            // Subscribers are notified only when a key was created, expired or removed.
            if (newKey || expiredCount > 0 || revokedCount > 0)
            {
                await mediator.Publish(new SigningKeysUpdatedEvent(), cancellationToken);
            }
        }

        /// <summary>
        /// Throws DomainException when keys are hosted internally. Earlier pending keys are removed
        /// first, so the new unactivated key replaces them. It stays pending until
        /// ActivatePendingSigningKey is called with its id.
        /// </summary>
        public async Task<SigningKey> GeneratePendingSigningKey(CancellationToken cancellationToken)
        {
            if (signingKeysConfigurationStore.GetPublicKeyHostingLocation() == PublicKeyHostingLocation.Internal)
            {
                logger.Warning("Public keys are being hosted internally. Unable to create pending key. Skipping...");
                throw new DomainException("Public keys are being hosted internally. Unable to create pending key.");
            }
            
            await RemovePendingSigningKeys(cancellationToken);

            var newPendingSigningKey = await CreateNewKey(false, cancellationToken);

            await mediator.Publish(new SigningKeysUpdatedEvent(), cancellationToken);

            return newPendingSigningKey;
        }

        public async Task ActivatePendingSigningKey(SigningKeyId signingKeyId, CancellationToken cancellationToken)
        {
            var existingKeys = await signingKeyDocumentStore.Query().ToListAsync(cancellationToken);
            
            // Single throws if the id is not in the store.
            var activatingSigningKey = existingKeys.Single(x => x.Id == signingKeyId);
            
            // Both lists come from the snapshot taken before any change, so keys expired below are
            // not revoked in this call.
            var existingActiveKeys = existingKeys.Where(key => key.IsActivated() && !key.IsExpired()).ToList();
            var existingExpiredKeys = existingKeys.Where(key => key.IsExpired()).ToList();

            if (activatingSigningKey.Activated.HasValue)
            {
                logger.Warning("Signing key {SigningKeyId} is already activated. Skipping...", signingKeyId);
                throw new DomainException("Signing key is already activated.");
            }

            // The new key is saved as activated before the previously active keys are expired.
            activatingSigningKey.Activate(clock.GetUtcTime());

            await signingKeyDocumentStore.Update(activatingSigningKey, cancellationToken);

            await ExpireSigningKeys(existingActiveKeys, cancellationToken);
            // Every key that was already expired is removed now, whatever the revoke-after days.
            await RevokeSigningKeys(existingExpiredKeys, cancellationToken);

            await AuditKeyManualRotation(cancellationToken);

            await mediator.Publish(new SigningKeysUpdatedEvent(), cancellationToken);
        }

        async Task RemovePendingSigningKeys(CancellationToken cancellationToken)
        {
            var unactivatedSigningKeys = await signingKeyDocumentStore.Query().Where(x => x.Activated == null).ToListAsync(cancellationToken);
            
            foreach (var signingKey in unactivatedSigningKeys)
            {
                await signingKeyDocumentStore.Remove(signingKey, cancellationToken);
            }
        }

        /// <summary>
        /// Creates a new activated key regardless of key age, then expires every key that was live
        /// in the snapshot, pending ones included. Expired keys are not revoked here. Does nothing
        /// when hosting is external or no keys exist.
        /// </summary>
        public async Task ForceRotate(CancellationToken cancellationToken)
        {
            if (signingKeysConfigurationStore.GetPublicKeyHostingLocation() == PublicKeyHostingLocation.External)
            {
                logger.Warning("Public keys are being hosted externally. Unable to force a rotation. Skipping...");
                return;
            }

            var existingKeys = await signingKeyDocumentStore.Query().ToListAsync(cancellationToken);

            if (existingKeys.Count == 0)
            {
                logger.Warning("No signing keys found. Skipping...");
                return;
            }

            await CreateNewKey(true, cancellationToken);

            await ExpireSigningKeys(existingKeys.Where(key => !key.IsExpired()), cancellationToken);

            await AuditKeyManualRotation(cancellationToken);

            await mediator.Publish(new SigningKeysUpdatedEvent(), cancellationToken);
        }

        /// <summary>
        /// Returns the key to treat as current and whether a new one was created. The audit entry
        /// is written only when a rotation happens.
        /// </summary>
        async Task<(SigningKey SigningKey, bool NewKey)> RotateSigningKeyIfRequired(SigningKey signingKey, CancellationToken cancellationToken)
        {
            if (ShouldExpireSigningKey(signingKey))
            {
                logger.Information("Signing key {SigningKeyId} has expired. Rotating...", signingKey.Id);

                var newKey = await CreateNewKey(true, cancellationToken);
                await AuditKeyAutomaticRotation(cancellationToken);

                return (newKey, true);
            }
        
            logger.Debug("Signing key {SigningKeyId} is still valid. Nothing to rotate.", signingKey.Id);

            return (signingKey, false);
        }

        async Task<SigningKey> CreateNewKey(bool activateKey, CancellationToken cancellationToken)
        {
            var newSigningKey = signingKeyCreator.CreateSigningKey();

            if (activateKey)
            {
                // The activation time equals the creation time rather than a separate clock
                // reading.
                newSigningKey.Activate(newSigningKey.Created);
            }

            await signingKeyDocumentStore.Add(newSigningKey, cancellationToken);

            logger.Information("New signing key {SigningKeyId} created", newSigningKey.Id);

            return newSigningKey;
        }

        /// <summary>
        /// Already-expired keys are skipped, so the count covers only keys expired by this call.
        /// Each key is stamped with its own clock reading and saved.
        /// </summary>
        async Task<int> ExpireSigningKeys(IEnumerable<SigningKey> keys, CancellationToken cancellationToken)
        {
            var count = 0;
            foreach (var key in keys)
            {
                if (key.IsExpired()) continue;
                
                key.Expire(clock.GetUtcTime());
                await signingKeyDocumentStore.Update(key, cancellationToken);
                
                count++;
                logger.Information("Expired signing key {SigningKeyId}", key.Id);
            }

            return count;
        }
        
        /// <summary>
        /// Revoking deletes the key from the store. Keys not yet expired are skipped, whatever the
        /// caller passed.
        /// </summary>
        async Task<int> RevokeSigningKeys(IEnumerable<SigningKey> keys, CancellationToken cancellationToken)
        {
            var count = 0;
            
            foreach (var key in keys)
            {
                if (!key.IsExpired()) continue;
                await signingKeyDocumentStore.Remove(key, cancellationToken);
                count++;
                logger.Information("Revoked signing key {SigningKeyId}", key.Id);
            }

            return count;
        }
        
        /// <summary>
        /// Expired keys never qualify and pending keys always do. For active keys, age is measured
        /// from Created: with 90 expire-after days, a key created 90 days ago qualifies but one
        /// created 89 days ago does not.
        /// </summary>
        bool ShouldExpireSigningKey(SigningKey signingKey)
        {
            if (signingKey.IsExpired())
                return false;

            if (!signingKey.IsActivated())
                return true;
            
            var expireAfter = signingKeysConfigurationStore.GetExpireAfterDays();

            return clock.GetUtcTime() - signingKey.Created >= TimeSpan.FromDays(expireAfter);
        }
        
        bool ShouldRevokeExpiredSigningKey(SigningKey signingKey)
        {
            if (!signingKey.IsExpired())
                return false;

            var revokeAfter = signingKeysConfigurationStore.GetRevokeAfterDays();

            // With no Expired time this is null, and a lifted comparison with null is false, so
            // such a key is kept. For example, 30 revoke-after days and an expiry 31 days ago
            // gives true.
            var expiredSince = signingKey.Expired != null ? clock.GetUtcTime() - signingKey.Expired : null; 
            var revokeAfterDays = TimeSpan.FromDays(revokeAfter);

            return expiredSince >= revokeAfterDays;
        }
        
        Task AuditKeyManualRotation(CancellationToken cancellationToken)
        {
            return eventStore.StoreAsync(Event.Build(EventCategory.Comment).Append("Signing keys were manually rotated"), cancellationToken);
        }

        Task AuditKeyAutomaticRotation(CancellationToken cancellationToken)
        {
            return eventStore.StoreAsync(Event.Build(EventCategory.Comment).Append("Signing keys were automatically rotated"), cancellationToken);
        }
    }
}
