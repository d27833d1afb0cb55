/*
 * Runs each registered migration whose key is not yet recorded in the singleton schema-versions
 * document, in ascending Priority and then Key order. After each migration finishes, its key and
 * UTC time are appended and the whole record is saved at once. A failure therefore leaves the
 * earlier migrations recorded, and a rerun resumes at the failed one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Platform.Diagnostics;
using Octopus.Platform.Documents.Model.Installation;
using Raven.Client;

namespace CalvaDor.Storage.Initialization
{
    public class Migrator : IMigrator
    {
        readonly ILog log;
        readonly IList<IMigration> migrations;

        public Migrator(IEnumerable<IMigration> migrations, ILog log)
        {
            this.log = log;
            this.migrations = migrations.ToList();
        }

        public void Migrate(IDocumentStore store)
        {
            log.Verbose("Checking to see if database migration is required...");
            var versions = GetSchemaVersions(store);
            var applied = new HashSet<string>(versions.AppliedMigrations.Select(m => m.Key));

            // ThenBy on Key gives migrations with equal Priority a fixed order from run to run.
            foreach (var migration in migrations.Where(m => !applied.Contains(m.Key)).OrderBy(m => m.Priority).ThenBy(m => m.Key))
            {
                log.InfoFormat("Running migration '{0}'", migration.Key);
                migration.Execute(store);
                versions.AppliedMigrations.Add(new AppliedMigration(migration.Key, DateTime.UtcNow));
                SetSchemaVersions(store, versions);
            }

            log.Info("The database is up to date.");
        }

        static SchemaVersions GetSchemaVersions(IDocumentStore store)
        {
            using (var session = store.SafeOpenSession())
            {
                // A missing record loads as an empty SchemaVersions, so on a new database every
                // migration runs.
                return session.Load<SchemaVersions>(SchemaVersions.SingletonId) ?? new SchemaVersions();
            }
        }

        static void SetSchemaVersions(IDocumentStore store, SchemaVersions stamp)
        {
            using (var session = store.SafeOpenSession())
            {
                session.Store(stamp, SchemaVersions.SingletonId);
                session.SaveChanges();
            }
        }
    }
}
