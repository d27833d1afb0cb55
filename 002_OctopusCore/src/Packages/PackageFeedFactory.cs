/*
 * Turns a stored feed definition into a working package feed object, choosing how to build it from
 * the feed's runtime type. CreatePackageFeed pattern-matches the feed, resolves the matching
 * nested factory from the Autofac lifetime scope and calls its Create. Each builder and its
 * services are therefore only constructed when a feed of that type arrives. Each nested factory
 * takes the services its feed type needs through its constructor. It hands them to the feed object
 * it returns, sometimes with newly made credentials, clients or downloaders. The built-in feed arm
 * skips any factory and returns the repository resolved from the scope, and the project feed arm
 * passes no feed at all.
 */
using System;
using Autofac;
using Microsoft.Extensions.Caching.Memory;
using NuGet.Configuration;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.BuiltInReleaseFeed;
using Octopus.Core.Http;
using Octopus.Core.Model.Artifactory;
using Octopus.Core.Model.AwsElasticContainerRegistry;
using Octopus.Core.Model.Docker;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.GcsStorage;
using Octopus.Core.Model.GitHub;
using Octopus.Core.Model.Helm;
using Octopus.Core.Model.Maven;
using Octopus.Core.Model.Npm;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Model.Oci;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.S3;
using Octopus.Core.Packages.ArtifactoryGeneric;
using Octopus.Core.Packages.AwsElasticContainerRegistry;
using Octopus.Core.Packages.Docker;
using Octopus.Core.Packages.Docker.GoogleContainerRegistry;
using Octopus.Core.Packages.GcsStorage;
using Octopus.Core.Packages.GitHub;
using Octopus.Core.Packages.Helm;
using Octopus.Core.Packages.Maven;
using Octopus.Core.Packages.Npm;
using Octopus.Core.Packages.NuGet;
using Octopus.Core.Packages.Oci;
using Octopus.Core.Packages.S3;
using Octopus.Core.Authentication;
using Octopus.Core.Features.Releases;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Orca;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using Octopus.Shared.Util;
using Octopus.Core.Features.Packages.Mapping;
using Octopus.Core.Persistence.Database;

namespace Octopus.Core.Packages
{
    public class PackageFeedFactory : IPackageFeedFactory
    {
        /// <summary>
        /// Scope the nested factories are resolved from on every call, so only the factory matching
        /// the feed's type, with its dependencies, is built for that call.
        /// </summary>
        private readonly ILifetimeScope lifetimeScope;

        public PackageFeedFactory(ILifetimeScope lifetimeScope)
        {
            this.lifetimeScope = lifetimeScope;
        }

        /// <summary>
        /// Any feed type without an arm here ends in NotSupportedException naming the type and the
        /// feed's Name. A new feed type therefore needs both an arm in this switch and a
        /// registration of its factory in PackageFeedModule.
        /// </summary>
        public IPackageFeed CreatePackageFeed(IFeed feed)
        {
            // Arms are tested from top to bottom and the first matching type wins. A feed type
            // that derives from another type listed here must keep its arm above the base type's
            // arm.
            return feed switch
            {
                GoogleContainerRegistryFeed googleContainerRegistryFeed => lifetimeScope.Resolve<GoogleContainerRegistryPackageFeedFactory>().Create(googleContainerRegistryFeed),
                AzureContainerRegistryFeed acrFeed => lifetimeScope.Resolve<AzureContainerRegistryPackageFeedFactory>().Create(acrFeed),
                DockerFeed dockerFeed => lifetimeScope.Resolve<DockerPackageFeedFactory>().Create(dockerFeed),
                AwsElasticContainerRegistryFeed awsElasticContainerRegistryFeed => lifetimeScope.Resolve<AwsElasticContainerRegistryPackageFeedFactory>().Create(awsElasticContainerRegistryFeed),
                OctopusProjectFeed => lifetimeScope.Resolve<OctopusProjectPackageFeedFactory>().Create(),
                Model.Feeds.BuiltInFeed => lifetimeScope.Resolve<IBuiltInPackageRepository>(),
                NuGetFeed nuGetFeed => lifetimeScope.Resolve<NuGetPackageFeedFactory>().Create(nuGetFeed),
                MavenFeed mavenFeed => lifetimeScope.Resolve<MavenPackageFeedFactory>().Create(mavenFeed),
                NpmFeed npmFeed => lifetimeScope.Resolve<NpmPackageFeedFactory>().Create(npmFeed),
                GitHubFeed githubFeed => lifetimeScope.Resolve<GitHubPackageFeedFactory>().Create(githubFeed),
                HelmFeed helmFeed => lifetimeScope.Resolve<HelmPackageFeedFactory>().Create(helmFeed),
                OciRegistryFeed ociRegistryFeed => lifetimeScope.Resolve<OciRegistryPackageFeedFactory>().Create(ociRegistryFeed),
                S3Feed s3Feed => lifetimeScope.Resolve<S3PackageFeedFactory>().Create(s3Feed),
                GcsStorageFeed gcsStorageFeed => lifetimeScope.Resolve<GcsStoragePackageFeedFactory>().Create(gcsStorageFeed),
                ArtifactoryGenericFeed artifactoryGenericFeed => lifetimeScope.Resolve<ArtifactoryGenericPackageFeedFactory>().Create(artifactoryGenericFeed),
                _ => throw new NotSupportedException($"The feed type {feed.GetType().Name} named '{feed.Name}' is not supported.")
            };
        }

        /// <summary>
        /// Builds Google Container Registry feeds from the OAuth client, token generator, OIDC
        /// context provider and memory cache injected here.
        /// </summary>
        public class GoogleContainerRegistryPackageFeedFactory
        {
            IDockerRegistryOAuthClient dockerClient;
            IOidcTokenGenerator oidcTokenGenerator;
            IFeedOidcContextProvider feedOidcContextProvider;
            IMemoryCache memoryCache;

            public GoogleContainerRegistryPackageFeedFactory(
                IDockerRegistryOAuthClient dockerClient,
                IOidcTokenGenerator oidcTokenGenerator,
                IFeedOidcContextProvider feedOidcContextProvider,
                IMemoryCache memoryCache
            )
            {
                this.dockerClient = dockerClient;
                this.oidcTokenGenerator = oidcTokenGenerator;
                this.feedOidcContextProvider = feedOidcContextProvider;
                this.memoryCache = memoryCache;
            }

            public GoogleContainerRegistryPackageFeed Create(GoogleContainerRegistryFeed feed)
            {
                // A new credentials object is made on each call, but it receives this factory's
                // token generator, OIDC context provider and memory cache. Every feed built by one
                // factory instance therefore shares the same cache instance.
                return new GoogleContainerRegistryPackageFeed(feed, new GoogleContainerRegistryCredentials(oidcTokenGenerator, feedOidcContextProvider, memoryCache), dockerClient);
            }
        }

        /// <summary>
        /// Does not construct a feed itself; it returns whatever registry feed the resolver gives
        /// for the Azure feed.
        /// </summary>
        public class AzureContainerRegistryPackageFeedFactory
        {
            IDockerRegistryResolver dockerRegistryResolver;
            IPersistenceConcurrencyLock persistenceLock;

            public AzureContainerRegistryPackageFeedFactory(
                IDockerRegistryResolver dockerRegistryResolver,
                IPersistenceConcurrencyLock persistenceLock
            )
            {
                this.dockerRegistryResolver = dockerRegistryResolver;
                this.persistenceLock = persistenceLock;
            }

            public IDockerRegistryImageFeed Create(AzureContainerRegistryFeed feed)
            {
                // Get runs while the lock is held. The using block disposes the handle as soon as
                // Get returns or throws, so the lock never stays held after Create ends.
                using (persistenceLock.Acquire())
                {
                    return dockerRegistryResolver.Get(feed);
                }
            }
        }

        public class DockerPackageFeedFactory
        {
            IDockerRegistryResolver dockerRegistryResolver;
            IPersistenceConcurrencyLock persistenceLock;

            public DockerPackageFeedFactory(
                IDockerRegistryResolver dockerRegistryResolver,
                IPersistenceConcurrencyLock persistenceLock
            )
            {
                this.dockerRegistryResolver = dockerRegistryResolver;
                this.persistenceLock = persistenceLock;
            }

            public IDockerRegistryImageFeed Create(DockerFeed feed)
            {
                // Same locking as the Azure factory: the resolver call sits inside the acquired
                // lock, which is released on return or exception.
                using (persistenceLock.Acquire())
                {
                    return dockerRegistryResolver.Get(feed);
                }
            }
        }

        /// <summary>
        /// Mirrors the Google factory with the same four services, but builds ECR credentials
        /// instead.
        /// </summary>
        public class AwsElasticContainerRegistryPackageFeedFactory
        {
            IDockerRegistryOAuthClient dockerClient;
            IOidcTokenGenerator oidcTokenGenerator;
            IFeedOidcContextProvider feedOidcContextProvider;
            IMemoryCache memoryCache;

            public AwsElasticContainerRegistryPackageFeedFactory(
                IDockerRegistryOAuthClient dockerClient,
                IOidcTokenGenerator oidcTokenGenerator,
                IFeedOidcContextProvider feedOidcContextProvider,
                IMemoryCache memoryCache
            )
            {
                this.dockerClient = dockerClient;
                this.oidcTokenGenerator = oidcTokenGenerator;
                this.feedOidcContextProvider = feedOidcContextProvider;
                this.memoryCache = memoryCache;
            }

            public AwsElasticContainerRegistryPackageFeed Create(AwsElasticContainerRegistryFeed feed)
            {
                // A new credentials object is made per feed but shares this factory's memory
                // cache, as in the Google factory.
                return new AwsElasticContainerRegistryPackageFeed(feed, new AwsElasticContainerRegistryCredentials(oidcTokenGenerator, feedOidcContextProvider, memoryCache), dockerClient);
            }
        }

        /// <summary>
        /// Builds the feed over Octopus project releases. Its Create takes no feed definition
        /// because the repository is built only from the unit-of-work executor, the two document
        /// stores and the lock.
        /// </summary>
        public class OctopusProjectPackageFeedFactory
        {
            IUnitOfWorkExecutor unitOfWorkExecutor;
            IDocumentStore<Project, string> projectDocumentStore;
            IDocumentStore<Release, ReleaseId> releaseDocumentStore;
            IPersistenceConcurrencyLock persistenceLock;

            public OctopusProjectPackageFeedFactory(
                IUnitOfWorkExecutor unitOfWorkExecutor,
                IDocumentStore<Project, string> projectDocumentStore,
                IDocumentStore<Release, ReleaseId> releaseDocumentStore,
                IPersistenceConcurrencyLock persistenceLock
            )
            {
                this.unitOfWorkExecutor = unitOfWorkExecutor;
                this.projectDocumentStore = projectDocumentStore;
                this.releaseDocumentStore = releaseDocumentStore;
                this.persistenceLock = persistenceLock;
            }

            public BuiltInReleaseRepository Create()
            {
                // The release store is passed before the project store, which is the reverse of
                // this constructor's parameter order; keep that order if the repository's
                // signature changes.
                return new BuiltInReleaseRepository(unitOfWorkExecutor, releaseDocumentStore, projectDocumentStore, persistenceLock);
            }
        }

        public class NuGetPackageFeedFactory
        {
            IOctopusFileSystem fileSystem;
            IPackageCache packageCache;

            public NuGetPackageFeedFactory(
                IOctopusFileSystem fileSystem,
                IPackageCache packageCache
            )
            {
                this.fileSystem = fileSystem;
                this.packageCache = packageCache;
            }

            /// <summary>
            /// Declared as the interface because the two branches below return different feed
            /// classes.
            /// </summary>
            public IPackageFeed Create(NuGetFeed feed)
            {
                // A missing FeedUri is reported with the same not-supported message as an unknown
                // feed type, so IsFeedUrl is never called with null.
                if (feed.FeedUri is null)
                {
                    throw new NotSupportedException($"The feed type {feed.GetType().Name} named '{feed.Name}' is not supported.");
                }

                // IsFeedUrl picks the feed class. True gives the HTTP feed, which receives null as
                // its fourth argument; any other FeedUri gives the file-system feed that keeps a
                // local cache.
                return ExternalFileSystemNuGetPackageFeed.IsFeedUrl(feed.FeedUri)
                    ? new ExternalHttpNuGetPackageFeed(feed, fileSystem, packageCache, null)
                    : new ExternalFileSystemNuGetPackageFeedWithLocalCache(feed, fileSystem, packageCache);
            }
        }

        public class MavenPackageFeedFactory
        {
            IOctopusFileSystem fileSystem;
            IPackageCache packageCache;
            IOctopusProxyHttpClientFactory proxyHttpClientFactory;

            public MavenPackageFeedFactory(
                IOctopusFileSystem fileSystem,
                IPackageCache packageCache,
                IOctopusProxyHttpClientFactory proxyHttpClientFactory
            )
            {
                this.fileSystem = fileSystem;
                this.packageCache = packageCache;
                this.proxyHttpClientFactory = proxyHttpClientFactory;
            }

            public ExternalMavenPackageFeed Create(MavenFeed feed)
            {
                // The check accepts relative as well as absolute references, so it refuses only a
                // null value and strings that parse as neither kind. A relative string such as a
                // bare path still reaches the feed.
                if (feed.FeedUri is null || !Uri.TryCreate(feed.FeedUri, UriKind.RelativeOrAbsolute, out _))
                {
                    throw new NotSupportedException($"The feed type {feed.GetType().Name} named '{feed.Name}' is not supported.");
                }

                return new ExternalMavenPackageFeed(feed, packageCache, fileSystem, proxyHttpClientFactory);
            }
        }

        public class NpmPackageFeedFactory
        {
            IOctopusFileSystem fileSystem;
            IPackageCache packageCache;
            IOctopusProxyHttpClientFactory proxyHttpClientFactory;

            public NpmPackageFeedFactory(
                IOctopusFileSystem fileSystem,
                IPackageCache packageCache,
                IOctopusProxyHttpClientFactory proxyHttpClientFactory
            )
            {
                this.fileSystem = fileSystem;
                this.packageCache = packageCache;
                this.proxyHttpClientFactory = proxyHttpClientFactory;
            }

            public ExternalNpmPackageFeed Create(NpmFeed feed)
            {
                // Same guard as the Maven factory: a null or unparseable FeedUri gives the
                // not-supported error, while relative strings pass.
                if (feed.FeedUri is null || !System.Uri.TryCreate(feed.FeedUri, UriKind.RelativeOrAbsolute, out _))
                {
                    throw new NotSupportedException($"The feed type {feed.GetType().Name} named '{feed.Name}' is not supported.");
                }

                return new ExternalNpmPackageFeed(feed, packageCache, fileSystem, proxyHttpClientFactory);
            }
        }

        public class GitHubPackageFeedFactory
        {
            IOctopusFileSystem fileSystem;
            IPackageCache packageCache;
            IOctopusProxyHttpClientFactory proxyHttpClientFactory;

            public GitHubPackageFeedFactory(
                IOctopusFileSystem fileSystem,
                IPackageCache packageCache,
                IOctopusProxyHttpClientFactory proxyHttpClientFactory
            )
            {
                this.fileSystem = fileSystem;
                this.packageCache = packageCache;
                this.proxyHttpClientFactory = proxyHttpClientFactory;
            }

            public GitHubPackageFeed Create(GitHubFeed feed)
            {
                // The HTTP client is requested from the proxy factory on every Create rather than
                // being stored in this factory.
                return new GitHubPackageFeed(feed, fileSystem, packageCache, proxyHttpClientFactory.CreateClient());
            }
        }

        public class HelmPackageFeedFactory
        {
            IOctopusFileSystem fileSystem;
            IPackageCache packageCache;
            IOctopusProxyHttpClientFactory proxyHttpClientFactory;
            IOctopusProxyHttpFileDownloadClientFactory proxyHttpFileDownloadClientFactory;

            public HelmPackageFeedFactory(
                IOctopusFileSystem fileSystem,
                IPackageCache packageCache,
                IOctopusProxyHttpClientFactory proxyHttpClientFactory,
                IOctopusProxyHttpFileDownloadClientFactory proxyHttpFileDownloadClientFactory
            )
            {
                this.fileSystem = fileSystem;
                this.packageCache = packageCache;
                this.proxyHttpClientFactory = proxyHttpClientFactory;
                this.proxyHttpFileDownloadClientFactory = proxyHttpFileDownloadClientFactory;
            }

            public HelmPackageFeed Create(HelmFeed feed)
            {
                // Two clients are requested per call. The one from the general proxy factory goes
                // to the feed directly. The one from the file-download factory is wrapped,
                // together with the shared file system, in the HelmChartDownloader that the feed
                // receives.
                return new HelmPackageFeed(
                    feed,
                    packageCache,
                    fileSystem,
                    proxyHttpClientFactory.CreateClient(),
                    new HelmChartDownloader(proxyHttpFileDownloadClientFactory.CreateClient(), fileSystem)
                );
            }
        }

        public class OciRegistryPackageFeedFactory
        {
            IOctopusFileSystem fileSystem;
            IPackageCache packageCache;
            IOciRegistryClientFactory ociRegistryClientFactory;

            public OciRegistryPackageFeedFactory(
                IOctopusFileSystem fileSystem,
                IPackageCache packageCache,
                IOciRegistryClientFactory ociRegistryClientFactory
            )
            {
                this.fileSystem = fileSystem;
                this.packageCache = packageCache;
                this.ociRegistryClientFactory = ociRegistryClientFactory;
            }

            public OciRegistryPackageFeed Create(OciRegistryFeed feed)
            {
                // A registry client is requested per feed. The client factory is registered per
                // lifetime scope in PackageFeedModule, so feeds built within one scope draw their
                // clients from the same factory instance.
                return new OciRegistryPackageFeed(
                    feed,
                    packageCache,
                    fileSystem,
                    ociRegistryClientFactory.Create()
                );
            }
        }

        public class S3PackageFeedFactory
        {
            IOctopusFileSystem fileSystem;
            IPackageCache packageCache;
            S3PackageFeedNonZipFeatureToggle s3PackageFeedNonZipFeatureToggle;

            public S3PackageFeedFactory(
                IOctopusFileSystem fileSystem,
                IPackageCache packageCache,
                S3PackageFeedNonZipFeatureToggle s3PackageFeedNonZipFeatureToggle
            )
            {
                this.fileSystem = fileSystem;
                this.packageCache = packageCache;
                this.s3PackageFeedNonZipFeatureToggle = s3PackageFeedNonZipFeatureToggle;
            }

            public S3PackageFeed Create(S3Feed feed)
            {
                // The non-zip feature toggle is passed through to the feed unchanged; this factory
                // never reads it.
                return new S3PackageFeed(feed, fileSystem, packageCache, s3PackageFeedNonZipFeatureToggle);
            }
        }

        public class GcsStoragePackageFeedFactory
        {
            IOctopusFileSystem fileSystem;
            IPackageCache packageCache;
            GcsStorageCredentials credentialsProvider;

            public GcsStoragePackageFeedFactory(
                IOctopusFileSystem fileSystem,
                IPackageCache packageCache,
                GcsStorageCredentials credentialsProvider
            )
            {
                this.fileSystem = fileSystem;
                this.packageCache = packageCache;
                this.credentialsProvider = credentialsProvider;
            }

            public GcsStoragePackageFeed Create(GcsStorageFeed feed)
            {
                // Unlike the Google and AWS registry factories, this one makes no credentials per
                // feed. The single GcsStorageCredentials injected into this factory is passed to
                // every feed it builds.
                return new GcsStoragePackageFeed(feed, fileSystem, packageCache, credentialsProvider);
            }
        }

        public class ArtifactoryGenericPackageFeedFactory
        {
            IOctopusFileSystem fileSystem;
            IPackageCache packageCache;
            IOctopusProxyHttpClientFactory proxyHttpClientFactory;

            public ArtifactoryGenericPackageFeedFactory(
                IOctopusFileSystem fileSystem,
                IPackageCache packageCache,
                IOctopusProxyHttpClientFactory proxyHttpClientFactory
            )
            {
                this.fileSystem = fileSystem;
                this.packageCache = packageCache;
                this.proxyHttpClientFactory = proxyHttpClientFactory;
            }

            public ArtifactoryGenericPackageFeed Create(ArtifactoryGenericFeed feed)
            {
                // Gives the feed the proxy client factory itself rather than a client, unlike the
                // GitHub and Helm factories, so creating clients is left to the feed.
                return new ArtifactoryGenericPackageFeed(feed, packageCache, fileSystem, proxyHttpClientFactory);
            }
        }
    }
}
