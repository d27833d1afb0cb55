/*
 * Exports the database behind the injected document store to a backup file using RavenDB Smuggler,
 * addressing the server by the store's URL.
 */
using Raven.Abstractions.Data;
using Raven.Abstractions.Smuggler;
using Raven.Client;
using Raven.Smuggler;

namespace CalvaDor.Tasks.Backup
{
    public class Exporter : IExporter
    {
        private readonly IDocumentStore store;

        public Exporter(IDocumentStore store)
        {
            this.store = store;
        }

        public void Export(string path)
        {
            var server = new RavenConnectionStringOptions {Url = store.Url};
            // The export includes attachments, documents and indexes, which is the same set
            // Importer reads back.
            var exportOptions = new SmugglerOptions
            {
                BackupPath = path,
                OperateOnTypes =
                    ItemType.Attachments | ItemType.Documents | ItemType.Indexes
            };
            new SmugglerApi(exportOptions, server).ExportData(exportOptions, false);
        }
    }
}
