using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Signing.MessageContracts;
using Octopus.Core.Infrastructure.Signing;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Signing;
using Octopus.Core.Model.Signing.MessageContracts;
using Octopus.Core.Persistence;
using Octopus.Core.Threading;
using Octopus.Diagnostics.OpenTelemetry;
using Octopus.Versioning.Octopus;
using Serilog;

namespace Octopus.Core.Infrastructure.Signing
{
    /// <summary>
    /// Ensures each signing purpose has a usable key, then fills the general signing key cache.
    /// Initialize must finish before signing or verifying relies on the cache.
    /// </summary>
    public class SigningKeyInitializer : ISigningKeyInitializer
    {
        private readonly ISystemScopedUnitOfWorkExecutorProvider systemScopedUnitOfWorkExecutorProvider;
        private readonly ISigningKeyCreator signingKeyCreator;
        private readonly ISigningKeyCache signingKeyCache;
        private readonly ILogger systemLog;
        private readonly INonThrottledClusterWideMutex clusterWideMutex;
        private readonly TimeProvider timeProvider;

        public SigningKeyInitializer(
            ISystemScopedUnitOfWorkExecutorProvider systemScopedUnitOfWorkExecutorProvider,
            ISigningKeyCreator signingKeyCreator,
            ISigningKeyCache signingKeyCache,
            ILogger systemLog,
            INonThrottledClusterWideMutex clusterWideMutex,
            TimeProvider timeProvider)
        {
            this.systemScopedUnitOfWorkExecutorProvider = systemScopedUnitOfWorkExecutorProvider;
            this.signingKeyCreator = signingKeyCreator;
            this.signingKeyCache = signingKeyCache;
            this.systemLog = systemLog;
            this.clusterWideMutex = clusterWideMutex;
            this.timeProvider = timeProvider;
        }

        public async Task Initialize(CancellationToken token)
        {
            using var _ = ActivitySources.Startup.StartActivity("SigningKeyInitializer.Initialize");
            
            // We only want to create signing keys in one node so we aquire a distributed mutual exclusion for that creation.
            // It is not a big deal if two nodes race to create a key, but it would spam the logs (and ultimately it is unnecessary at all).
            await CreateSigningKeysIfRequired(token);
            // Runs only after creation, so the cache read sees any key just added by this node or
            // another.
            await InitializeSigningKeyCache(token);
        }

        /// <summary>
        /// Reads with the read-only store outside the lock; this load does not depend on holding
        /// it.
        /// </summary>
        async Task InitializeSigningKeyCache(CancellationToken token)
        {
            await systemScopedUnitOfWorkExecutorProvider.GetExecutor().Execute<IReadOnlyDocumentStore<SigningKey, SigningKeyId>>(async (signingKeyDocumentStore, ct) =>
            {
                // Newest first by Created; the cache receives every general signing key, expired
                // ones included, so older signatures can still be verified.
                var signingKeys = await signingKeyDocumentStore.AsSystemRunner().Query().OrderByDescending(x => x.Created).ToListAsync(token);
                signingKeyCache.Initialize(signingKeys);
            }, token, "InitializeSigningKeyCache");
        }

        async Task CreateSigningKeysIfRequired(CancellationToken token)
        {
            // The lock covers all four check-then-create steps, so two nodes starting together
            // cannot both see zero keys and each add one. It is released when this method returns,
            // before the cache is loaded.
            using var _ = await clusterWideMutex.Acquire(nameof(SigningKeyInitializer), token);

            var unitOfWorkExecutor = systemScopedUnitOfWorkExecutorProvider.GetExecutor();
            
            // We create one signing key if there is no signing keys at all.
            // This key will store new signature and matching keys are used to verify them.
            await unitOfWorkExecutor.Execute<IDocumentStore<SigningKey, SigningKeyId>>(async (signingKeyDocumentStore, ct) =>
            {
                // General keys count as active only when activated and not expired; a stored key
                // that was never activated does not stop a new one being created.
                var activeSigningKeyCount = await signingKeyDocumentStore.AsSystemRunner().Query().Where(x => x.Expired == null && x.Activated != null).CountAsync(ct);
                if (activeSigningKeyCount == 0)
                {
                    var signingKey = signingKeyCreator.CreateSigningKey();
                    // Activated at once, otherwise the next startup would not count it as active
                    // and would create yet another key.
                    signingKey.Activate(timeProvider.GetUtcNow());
                    await signingKeyDocumentStore.AsSystemRunner().Add(signingKey, ct);
                    systemLog.Information("New signing key {SigningKeyId} created", signingKey.Id);
                }
            }, token, "CreateSigningKeysIfRequired");

            // We create one FeatureTogglePublishingSigningKey if there is no FeatureTogglePublishingSigningKey at all.
            // This key will store new signature and matching keys are used to verify them.
            await unitOfWorkExecutor.Execute<IDocumentStore<FeatureTogglePublishingSigningKey, RegisteredSigningKeyId>>(async (documentStore, ct) =>
            {
                // Unlike the general keys, these keys need only be unexpired to count; there is no
                // activation check.
                var signingKeysCount = await documentStore.AsSystemRunner().Query().Where(x => x.Expired == null).CountAsync(ct);
                if (signingKeysCount == 0)
                {
                    var signingKey = FeatureTogglePublishingSigningKey.Create(timeProvider);
                    await documentStore.AsSystemRunner().Add(signingKey, ct);
                    systemLog.Information("New feature toggle publishing signing key {FeatureTogglePublishingSigningKeyId} created", signingKey.Id);
                }
            }, token, "CreateSigningKeysIfRequired");
            
            // We create one SupportLinkPublishingSigningKey if there is no SupportLinkPublishingSigningKey at all.
            // This key will store new signature and matching keys are used to verify them.
            await unitOfWorkExecutor.Execute<IDocumentStore<SupportLinkPublishingSigningKey, RegisteredSigningKeyId>>(async (documentStore, ct) =>
            {
                // Same rule as the feature toggle keys: any unexpired key is enough, and at most
                // one is created per startup.
                var signingKeysCount = await documentStore.AsSystemRunner().Query().Where(x => x.Expired == null).CountAsync(ct);
                if (signingKeysCount == 0)
                {
                    var signingKey = SupportLinkPublishingSigningKey.Create(timeProvider);
                    await documentStore.AsSystemRunner().Add(signingKey, ct);
                    systemLog.Information("New support link publishing signing key {SupportLinkPublishingSigningKeyId} created", signingKey.Id);
                }
            }, token, "CreateSigningKeysIfRequired");
            
            // We create one AIProxySigningKey if there is no AIProxySigningKey at all.
            // This key will store new signature and matching keys are used to verify them.
            await unitOfWorkExecutor.Execute<IDocumentStore<AIProxySigningKey, RegisteredSigningKeyId>>(async (documentStore, ct) =>
            {
                // Same rule again. Each purpose runs in its own unit of work, so a failure here
                // leaves the keys already created for earlier purposes in place.
                var signingKeysCount = await documentStore.AsSystemRunner().Query().Where(x => x.Expired == null).CountAsync(ct);
                if (signingKeysCount == 0)
                {
                    var signingKey = AIProxySigningKey.Create(timeProvider);
                    await documentStore.AsSystemRunner().Add(signingKey, ct);
                    systemLog.Information("New AI proxy signing key {AIProxySigningKeyId} created", signingKey.Id);
                }
            }, token, "CreateSigningKeysIfRequired");
        }
    }
}
