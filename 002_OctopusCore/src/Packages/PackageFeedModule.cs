/*
 * Registers the package feed factory with Autofac, along with the services its nested factories
 * resolve. The nested factories are registered by concrete type because PackageFeedFactory
 * resolves them that way. Since no lifetime is given, they use Autofac's default of a new instance
 * per resolve.
 */
using Autofac;
using Octopus.Core.BuildInformation;
using Octopus.Core.Features.Packages.Mapping;
using Octopus.Core.Http;
using Octopus.Core.Packages.Docker;
using Octopus.Core.Packages.GcsStorage;
using Octopus.Core.Packages.Oci;
using NuGet.Configuration;

namespace Octopus.Core.Packages
{
    public class PackageFeedModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            // Each resolution first copies the configured proxy and its default credentials into
            // NuGet's process-wide ProxyCache, so the override is in place before any NuGet feed
            // is built. The factory then receives the ILifetimeScope it was resolved from, and its
            // nested factories are later resolved from that scope.
            builder.Register(c =>
            {
                var httpClientProxyConfiguration = c.Resolve<HttpClientProxyConfiguration>();
                ProxyCache.Instance.SetOverrideProxySettings(httpClientProxyConfiguration.Proxy, httpClientProxyConfiguration.DefaultProxyCredentials);
                return new PackageFeedFactory(
                    c.Resolve <ILifetimeScope>());
            }
            ).As<IPackageFeedFactory>();
            // One loader per lifetime scope, shared by everything resolved within that scope.
            builder.RegisterType<PackageBuildInformationLoader>()
                .AsSelf().InstancePerLifetimeScope();

            builder.RegisterType<CreatePackageResourceFromPackage>().As<ICreatePackageResourceFromPackage>();

            // Each of these is registered under its interface and as its own type, so consumers
            // may ask for either.
            builder.RegisterType<DockerRegistryOAuthClient>().As<IDockerRegistryOAuthClient>().AsSelf();
            builder.RegisterType<DockerHubRegistryV2ApiClient>().As<IDockerHubRegistryOAuthClient>().AsSelf();
            builder.RegisterType<DockerRegistryResolver>().As<IDockerRegistryResolver>().AsSelf();

            // These registrations must cover every factory that PackageFeedFactory resolves, or
            // resolving that feed type fails at runtime.
            builder.RegisterType<PackageFeedFactory.GoogleContainerRegistryPackageFeedFactory>().AsSelf();
            builder.RegisterType<PackageFeedFactory.AzureContainerRegistryPackageFeedFactory>().AsSelf();
            builder.RegisterType<PackageFeedFactory.DockerPackageFeedFactory>().AsSelf();
            builder.RegisterType<PackageFeedFactory.AwsElasticContainerRegistryPackageFeedFactory>().AsSelf();
            builder.RegisterType<PackageFeedFactory.OctopusProjectPackageFeedFactory>().AsSelf();
            builder.RegisterType<PackageFeedFactory.NuGetPackageFeedFactory>().AsSelf();
            builder.RegisterType<PackageFeedFactory.MavenPackageFeedFactory>().AsSelf();
            builder.RegisterType<PackageFeedFactory.NpmPackageFeedFactory>().AsSelf();
            builder.RegisterType<PackageFeedFactory.GitHubPackageFeedFactory>().AsSelf();
            builder.RegisterType<PackageFeedFactory.HelmPackageFeedFactory>().AsSelf();
            builder.RegisterType<PackageFeedFactory.OciRegistryPackageFeedFactory>().AsSelf();
            builder.RegisterType<PackageFeedFactory.S3PackageFeedFactory>().AsSelf();
            builder.RegisterType<PackageFeedFactory.GcsStoragePackageFeedFactory>().AsSelf();
            builder.RegisterType<PackageFeedFactory.ArtifactoryGenericPackageFeedFactory>().AsSelf();
            builder.RegisterType<GcsStorageCredentials>().AsSelf();
            // One client factory per lifetime scope, so OCI feeds built within a scope share it.
            builder.RegisterType<OciRegistryClientFactory>().As<IOciRegistryClientFactory>()
                .InstancePerLifetimeScope();
        }
    }
}
