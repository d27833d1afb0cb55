/*
 * Registers MigratorMockDocumentStore as both IDocumentStore and IReadOnlyDocumentStore for any
 * type arguments, one instance per lifetime scope.
 */
using Autofac;
using Octopus.Core.Persistence;

namespace Octopus.Migrator.Cli
{
    public class MigratorDocumentStoresModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterGeneric(typeof(MigratorMockDocumentStore<,>))
                .As(typeof(IDocumentStore<,>))
                .As(typeof(IReadOnlyDocumentStore<,>))
                .InstancePerLifetimeScope();
        }
    }
}
