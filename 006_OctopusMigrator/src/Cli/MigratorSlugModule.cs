/*
 * Binds each closed IDocumentSlugSetter<,> request to the matching
 * MigratorMockDocumentSlugSetter<,>, one instance per lifetime scope.
 */
using Autofac;
using Octopus.Core.Persistence.Slugs.Providers;

namespace Octopus.Migrator.Cli;

public class MigratorSlugModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterGeneric(typeof(MigratorMockDocumentSlugSetter<,>)).As(typeof(IDocumentSlugSetter<,>)).InstancePerLifetimeScope();
    }
}
