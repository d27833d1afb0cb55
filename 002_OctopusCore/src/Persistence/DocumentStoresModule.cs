/*
 * Registers the generic document stores, the delete adapter, the document counter, the id provider
 * and the change trackers with Autofac, so each open interface resolves to its matching closed
 * implementation for any document and key type. Every registration here except ChangesProvider
 * gets the per-lifetime-scope setting.
 */
using Autofac;
using Autofac.Features.AttributeFilters;
using Octopus.Core.Modules;
using Octopus.Core.Persistence.ChangeTracking;
using Octopus.Core.Persistence.ChangeTracking.Git;

namespace Octopus.Core.Persistence
{
    public class DocumentStoresModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            // WithAttributeFiltering lets constructor parameters of the store use Autofac filter
            // attributes such as KeyFilter to pick keyed dependencies; the read-only store gets
            // the same treatment below.
            builder.RegisterGeneric(typeof(DocumentStore<,>))
                .As(typeof(IDocumentStore<,>))
                .WithAttributeFiltering()
                .InstancePerLifetimeScopeOnly();

            builder.RegisterGeneric(typeof(DeleteDocumentDocumentStoreAdapter<,>))
                .As(typeof(IDeleteDocument<,>))
                .InstancePerLifetimeScopeOnly();

            builder.RegisterGeneric(typeof(ReadOnlyDocumentStore<,>))
                .As(typeof(IReadOnlyDocumentStore<,>))
                .WithAttributeFiltering()
                .InstancePerLifetimeScopeOnly();

            builder.RegisterType<EntityCompositeIdProvider>().As<IEntityCompositeIdProvider>().InstancePerLifetimeScopeOnly();
            builder.RegisterType<GitChangeTracker>().As<IGitChangeTracker>().InstancePerLifetimeScopeOnly();

            builder.RegisterGeneric(typeof(DocumentStoreDocumentCounter<,>)).As(typeof(ICountDocuments<,>)).InstancePerLifetimeScopeOnly();

            // No lifetime is given, so Autofac's default applies and a new ChangesProvider is
            // built for each dependency that asks for one.
            builder.RegisterType<ChangesProvider>().As<IChangesProvider>();
        }
    }
}
