/*
 * Restores a Smuggler backup file into the database behind the injected document store, addressing
 * the server by the store's URL.
 */
using Raven.Abstractions.Data;
using Raven.Abstractions.Smuggler;
using Raven.Client;
using Raven.Smuggler;

namespace CalvaDor.Tasks.Backup
{
    public class Importer : IImporter
    {
        private readonly IDocumentStore store;

        public Importer(IDocumentStore store)
        {
            this.store = store;
        }

        public void Import(string backupPath)
        {
            var server = new RavenConnectionStringOptions {Url = store.Url};
            // The type set matches Exporter's, so a file written there brings its attachments,
            // documents and indexes back in.
            var importOptions = new SmugglerOptions()
            {
                OperateOnTypes = ItemType.Attachments | ItemType.Documents | ItemType.Indexes,
                BackupPath = backupPath,
            };

            new SmugglerApi(importOptions, server).ImportData(importOptions, false);
        }
    }
}
