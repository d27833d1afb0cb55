/*
 * One migration: a string key, an integer priority and an action run against the store.
 */
using Raven.Client;

namespace CalvaDor.Storage.Initialization
{
    public interface IMigration
    {
        string Key { get; }
        int Priority { get; }
        void Execute(IDocumentStore store);
    }
}
