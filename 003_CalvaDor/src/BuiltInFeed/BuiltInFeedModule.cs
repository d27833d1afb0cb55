/*
 * Registers the built-in feed's repository factory in Autofac as one shared instance, under both
 * its own type and its interface, and exposes its Lucene package repository as a resolvable
 * service.
 */
using Autofac;
using Octopus.Platform.Deployment.BuiltInFeed;
using Octopus.Platform.Deployment.Configuration;
using Octopus.Platform.Diagnostics;

namespace CalvaDor.BuiltInFeed
{
    public class BuiltInFeedModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<BuiltInPackageRepositoryFactory>()
                .AsSelf()
                .As<IBuiltInPackageRepositoryFactory>()
                .SingleInstance();
            // Resolves the concrete factory type, which works because it is also registered
            // AsSelf.
            builder.Register(c => c.Resolve<BuiltInPackageRepositoryFactory>().GetLucenePackageRepository());
        }
    }
}
