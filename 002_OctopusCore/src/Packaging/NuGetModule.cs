/*
 * Autofac module for NuGet: it points the NuGet HTTP client at the shared feed credentials
 * provider and registers a package repository factory.
 */
using Autofac;
using log4net;
using NuGet;

namespace Octopus.Core.Packaging
{
    public class NuGetModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            
            // This is set globally at module load, so NuGet HTTP calls consult the same
            // credentials that CreateRepository records.
            HttpClient.DefaultCredentialProvider = FeedCredentialsProvider.Instance;

            builder.Register(c =>
                {
                    // The registration is not single-instance, so the machine package cache is
                    // cleared each time a factory is resolved.
                    MachineCache.Default.Clear();
                    return new OctopusPackageRepositoryFactory(c.Resolve<ILog>());
                }).As<IPackageRepositoryFactory>();
        }
    }
}
