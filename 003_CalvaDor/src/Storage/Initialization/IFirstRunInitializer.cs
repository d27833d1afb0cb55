/*
 * Contract for a setup step that receives the Raven document store as a parameter.
 */
using Raven.Client;

namespace CalvaDor.Storage.Initialization
{
    public interface IFirstRunInitializer
    {
        void Initialize(IDocumentStore store);
    }
}
