/*
 * Persistable request document whose string id is set once by its constructor.
 */
using Octopus.Data.Model;

namespace Octopus.Core.Model.Server
{
    public class SystemGarbageCollectionRequest : IId, ICanBePersisted
    {
        public SystemGarbageCollectionRequest(string id)
        {
            Id = id;
        }

        public string Id { get; private set; }
    }
}
