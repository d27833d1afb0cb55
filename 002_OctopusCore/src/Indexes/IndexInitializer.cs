/*
 * Registers every index creation task defined in the assembly that contains UserGroups with the
 * given store, creating or updating those indexes.
 */
using Octopus.Core.Persistance;
using Raven.Client;
using Raven.Client.Indexes;

namespace Octopus.Core.Indexes
{
    public class IndexInitializer : IInitializeDocumentStore
    {
        public void Initialize(IDocumentStore store)
        {
            IndexCreation.CreateIndexes(typeof(UserGroups).Assembly, store);
        }
    }
}
