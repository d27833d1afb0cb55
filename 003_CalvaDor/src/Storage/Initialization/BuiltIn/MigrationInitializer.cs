/*
 * Hooks the migrator into document store initialization: initializing a store hands it to the
 * injected migrator, which applies any pending migrations.
 */
using Octopus.Platform.Documents.Persistence;
using Raven.Client;

namespace CalvaDor.Storage.Initialization.BuiltIn
{
    public class MigrationInitializer : IInitializeDocumentStore
    {
        readonly IMigrator migrator;

        public MigrationInitializer(IMigrator migrator)
        {
            this.migrator = migrator;
        }
        
        public void Initialize(IDocumentStore store)
        {
            migrator.Migrate(store);
        }
    }
}
