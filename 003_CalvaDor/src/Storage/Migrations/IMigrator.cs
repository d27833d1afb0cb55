/*
 * Contract for applying pending schema changes to a document store.
 */
using Raven.Client;

namespace CalvaDor.Storage.Migrations
{
    public interface IMigrator
    {
        void Migrate(IDocumentStore store);
    }
}
