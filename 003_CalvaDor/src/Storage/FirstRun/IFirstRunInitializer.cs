/*
 * Contract for setup work performed against a Raven document store.
 */
using Raven.Client;

namespace CalvaDor.Storage.FirstRun
{
    public interface IFirstRunInitializer
    {
        void Initialize(IDocumentStore store);
    }
}
