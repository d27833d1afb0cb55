/*
 * Persistable request type with a single read-only string Id and no other data.
 */
using Octopus.Data.Model;

namespace Octopus.Core.Model.Server
{
    public class TriggerTaskRequest : IId, ICanBePersisted
    {
        public TriggerTaskRequest()
        {
        }

        public string Id { get; }
    }
}
