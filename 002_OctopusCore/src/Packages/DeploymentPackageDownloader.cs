/*
 * Sends each dependency download to one of two cachers by identity type. It also answers feed
 * lookups through a PackageFeedProvider built once from the given feeds and factory. Git resource
 * identities go to the git cacher. Package identities go to the package cacher together with the
 * feed provider and the cache policy. The nested Memento caches one result per key behind a
 * single-slot semaphore, so a key's factory runs again only after a failed attempt.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.OpenTelemetry;
using Octopus.Core.Packages.Caching;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Variables;

namespace Octopus.Core.Packages
{
    public class DeploymentPackageDownloader : IDeploymentPackageDownloader, IPackageFeedProvider
    {
        readonly IPackageCacher packageCacher;
        readonly IGitResourcePackageCacher gitResourcePackageCacher;
        readonly PackageFeedProvider packageFeedProvider;
        
        public DeploymentPackageDownloader(
            IPackageFeedFactory packageFeedFactory,
            IReadOnlyList<IFeed> feeds,
            PackageCachePolicy packageCachePolicy,
            IPackageCacher packageCacher,
            IGitResourcePackageCacher gitResourcePackageCacher
            )
        {
            this.packageCacher = packageCacher;
            this.gitResourcePackageCacher = gitResourcePackageCacher;
            packageFeedProvider = new PackageFeedProvider(feeds, packageFeedFactory);
            PackageCachePolicy = packageCachePolicy;
        }

        public PackageCachePolicy PackageCachePolicy { get; }

        public async Task<StoredPackage> DownloadDependency(ITaskLog log, DependencyIdentity identity,
            CancellationToken cancellationToken)
        {
            using var outer = ExecutionsActivitySources.Packages.StartActivity("DownloadDependency");
            if (identity is GitResourceIdentity git)
            {
                return await gitResourcePackageCacher.AcquirePackageForCache(log, git, cancellationToken);
            }
            else if (identity is PackageIdentity package)
            {
                // Every package download receives this instance's feed provider and cache policy.
                return await packageCacher.AcquirePackageForCache(log, package, packageFeedProvider, PackageCachePolicy, cancellationToken);
            }
            else
            {
                // Any other DependencyIdentity subtype ends here, and the message carries its type
                // name.
                throw new Exception("Unsupported dependency identity type (" + identity.GetType().Name +
                                    ") was provided.");
            }
        }

        public IPackageFeed GetPackageFeedFor(PackageIdentity identifier)
        {
            return packageFeedProvider.GetPackageFeedFor(identifier);
        }

        public IPackageFeedWithLocalCache GetPackageFeedWithLocalCacheFor(PackageIdentity identifier)
        {
            var packageFeed = GetPackageFeedFor(identifier);
            return VerifyPackageFeedHasLocalCache(packageFeed);
        }

        IPackageFeedWithLocalCache VerifyPackageFeedHasLocalCache(IPackageFeed packageFeed)
        {
            var feedWithLocalCache = packageFeed as IPackageFeedWithLocalCache;

            // When the feed lacks a local cache, this throws NotSupportedException with the feed's
            // description, so GetPackageFeedWithLocalCacheFor never returns null.
            if (!(packageFeed is IPackageFeedWithLocalCache))
                throw new NotSupportedException("The " + packageFeed.GetDescription() +
                                                " does not support downloading packages on the CalvaDor.");

            return feedWithLocalCache;
        }
        
        public async Task<Dictionary<string, PropertyValue>> AdditionalVariables(PackageIdentity identifier, ITaskLog log, CancellationToken cancellationToken)
        {
            return await packageFeedProvider.AdditionalVariables(identifier, log, cancellationToken);
        }

        /// <summary>
        /// Caches one package per identity. Every GetOrAdd and Snapshot call takes the same
        /// semaphore, so calls for different keys also wait on each other.
        /// </summary>
        public class Memento<TId, TPackage> where TId : DependencyIdentity where TPackage : IVersionedPackage
        {
            /// <summary>
            /// Copies the entries into the memento's own dictionary, so later changes to the source
            /// do not reach it.
            /// </summary>
            public static Memento<TId, TPackage> CreateFrom(Dictionary<TId, TPackage> dictionary)
            {
                var memento = new Memento<TId, TPackage>();
                foreach (var ret in dictionary)
                {
                    memento.cache.Add(ret.Key, ret.Value);
                }

                return memento;
            }

            readonly Dictionary<TId, TPackage> cache = new Dictionary<TId, TPackage>();
            readonly SemaphoreSlim semaphore = new SemaphoreSlim(1);

            public async Task<TPackage> GetOrAdd(TId identifier, Func<Task<TPackage>> factory,
                CancellationToken cancellationToken)
            {
                // Waits as long as the current factory takes; only cancellation ends the wait.
                await semaphore.WaitAsync(cancellationToken);
                try
                {
                    if (cache.TryGetValue(identifier, out var answer))
                    {
                        return answer;
                    }

                    // The factory runs while the semaphore is held. SemaphoreSlim is not
                    // reentrant, so a factory that calls back into the same memento would wait
                    // forever. If the factory throws, nothing is cached, the finally block
                    // releases the lock, and the next call for that key runs a factory again.
                    answer = await factory();
                    // Add cannot meet a duplicate key, because the lookup and the insert happen
                    // under the same lock.
                    cache.Add(identifier, answer);
                    return answer;
                }
                finally
                {
                    semaphore.Release();
                }
            }

            public async Task<Dictionary<TId, TPackage>> Snapshot(CancellationToken cancellationToken)
            {
                await semaphore.WaitAsync(cancellationToken);
                try
                {
                    // Returns a copy, so callers can read it after the lock is released while
                    // other calls keep adding.
                    return new Dictionary<TId, TPackage>(cache);
                }
                finally
                {
                    semaphore.Release();
                }
            }
        }
    }
}
