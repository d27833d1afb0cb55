/*
 * Autofac module that registers the built-in package repository, release repository and repository
 * cleaner with the container, so each can be resolved by its concrete type or by its interface.
 */
using Autofac;
using Octopus.Core.BuiltInReleaseFeed;

namespace Octopus.Core.BuiltInFeed
{
    public class BuiltInFeedModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);
            // With InstancePerLifetimeScope, resolving the same service twice within one scope
            // returns one shared instance; each new scope gets its own.
            builder.RegisterType<BuiltInPackageRepository>().AsSelf().As<IBuiltInPackageRepository>().InstancePerLifetimeScope();
            builder.RegisterType<BuiltInReleaseRepository>().AsSelf().As<IBuiltInReleaseRepository>().InstancePerLifetimeScope();
            builder.RegisterType<BuiltInPackageRepositoryCleaner>().AsSelf().As<IBuiltInPackageRepositoryCleaner>().InstancePerLifetimeScope();
        }
    }
}
