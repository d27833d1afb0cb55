/*
 * Exposes a Raven document store behind Start and Stop lifecycle methods.
 */
using Raven.Client;

namespace CalvaDor.Storage
{
    public interface IStorageEngine
    {
        IDocumentStore Store { get; }

        void Start();

        void Stop();
    }
}
