/*
 * Stores a new MaintenanceConfiguration under its fixed singleton id, so the database holds one
 * maintenance settings document; Priority 7 sets its place among the migrations.
 */
using Newtonsoft.Json.Linq;
using Octopus.Platform.Diagnostics;
using Octopus.Platform.Documents.Model.Maintenance;
using Raven.Abstractions.Smuggler;
using Raven.Client;
using Raven.Json.Linq;

namespace CalvaDor.Storage.Initialization.Migrate
{
    public class CreateMaintenanceConfiguration : Migration
    {
        public override int Priority => 7;

        public override void Execute(IDocumentStore store)
        {
            using (var session = store.SafeOpenSession())
            {
                session.Store(new MaintenanceConfiguration(), MaintenanceConfiguration.SingletonId);
                session.SaveChanges();
            }
        }
    }
}
