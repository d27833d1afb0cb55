/*
 * Brings a document store's schema forward by running the registered migrations that are newer
 * than a stored version stamp. Migrate reads the stamp, runs each pending migration in ascending
 * version order, and writes that migration's version to the stamp as soon as it finishes.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Platform.Diagnostics;
using Octopus.Platform.Documents.Model.Installation;
using Raven.Client;

namespace CalvaDor.Storage.Migrations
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
            var current = GetCurrentVersion(store);
            // Only versions above the stamp run, and ties are ordered by type name. Example: with
            // the stamp at 3 and migrations at 2, 4 and 5, it runs 4 then 5 and ends at 5.
            foreach (var migration in migrations.Where(m => m.Version > current).OrderBy(m => m.Version).ThenBy(m => m.GetType().Name))
            {
                log.Verbose("Execute migration: " + migration.GetType().Name);
                migration.Execute(store);
                // The stamp is written after each step, so if a migration throws, it keeps the
                // last finished version and the next call resumes from there.
                SetCurrentVersion(store, migration.Version);
            }
            log.Info("The database is up to date.");
        }

        int GetCurrentVersion(IDocumentStore store)
        {
            using (var session = store.SafeOpenSession())
            {
                var stamp = session.Load<SchemaVersionStamp>(SchemaVersionStamp.SingletonId);
                // A missing stamp counts as version 0.
                return stamp == null ? 0 : stamp.CurrentVersion;
            }
        }

        void SetCurrentVersion(IDocumentStore store, int version)
        {
            using (var session = store.SafeOpenSession())
            {
                var stamp = session.Load<SchemaVersionStamp>(SchemaVersionStamp.SingletonId) ?? new SchemaVersionStamp();
                stamp.CurrentVersion = version;
                session.Store(stamp, SchemaVersionStamp.SingletonId);
                session.SaveChanges();
            }
        }
    }
}
