/*
 * Brings the document store up to the newest schema. It runs each registered migration whose
 * Version is above the stored version, in ascending order, and records the new version after each
 * one. The version lives in a single SchemaVersionStamp document, and a missing stamp counts as
 * version 0.
 */
using System.Collections.Generic;
using System.Linq;
using log4net;
using Octopus.Core.Model;
using Raven.Client;

namespace Octopus.Core.Migrations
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
            log.Debug("Checking to see if database migration is required...");

            var current = GetCurrentVersion(store);

            // The stamp is written after each migration, not once at the end. If a later migration
            // throws, the migrations already finished are not run again next time. Two migrations
            // with the same Version both run.
            foreach (var migration in migrations.Where(m => m.Version > current).OrderBy(m => m.Version))
            {
                log.Debug("Execute migration: " + migration.GetType().Name);
                migration.Execute(store);
                SetCurrentVersion(store, migration.Version);
            }

            log.Info("The database is up to date.");
        }

        int GetCurrentVersion(IDocumentStore store)
        {
            using (var session = store.OpenSession())
            {
                var stamp = session.Load<SchemaVersionStamp>(SchemaVersionStamp.SingletonId);
                if (stamp == null)
                {
                    return 0;
                }
                return stamp.CurrentVersion;
            }
        }

        void SetCurrentVersion(IDocumentStore store, int version)
        {
            using (var session = store.OpenSession())
            {
                // Reuses the existing stamp or creates one, then stores it under the fixed
                // singleton id so only one stamp document exists.
                var stamp = session.Load<SchemaVersionStamp>(SchemaVersionStamp.SingletonId) ?? new SchemaVersionStamp();
                stamp.CurrentVersion = version;

                session.Store(stamp, SchemaVersionStamp.SingletonId);
                session.SaveChanges();
            }
        }
    }
}
