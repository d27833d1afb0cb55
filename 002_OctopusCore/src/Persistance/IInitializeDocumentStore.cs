/*
 * Hook that receives a document store in order to set it up.
 */
using Raven.Client;

namespace Octopus.Core.Persistance
{
    public interface IInitializeDocumentStore
    {
        void Initialize(IDocumentStore store);
    }
}
