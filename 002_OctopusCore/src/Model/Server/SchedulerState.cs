/*
 * Persistable document type whose only member is a read-only string Id.
 */
using Octopus.Data.Model;

namespace Octopus.Core.Model.Server
{
    public class SchedulerState : IId, ICanBePersisted
    {
        public SchedulerState()
        {
        }

        public string Id { get; }
    }
}
