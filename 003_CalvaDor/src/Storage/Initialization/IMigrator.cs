/*
 * Contract for applying migrations to a given Raven document store.
 */
using Raven.Client;

namespace CalvaDor.Storage.Initialization
{
    public interface IMigrator
    {
        void Migrate(IDocumentStore store);
    }
}
