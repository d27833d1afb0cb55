/*
 * A single versioned schema change that runs against a document store.
 */
using Raven.Client;

namespace CalvaDor.Storage.Migrations
{
    public interface IMigration
    {
        int Version { get; }
        void Execute(IDocumentStore store);
    }
}
