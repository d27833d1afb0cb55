/*
 * Wraps a string Id so that archived event files can pass through IAccessChecker view checks.
 */
using Octopus.Data.Model;

namespace Octopus.Core.Features.EventRetention
{
    public class EventRetentionFileModel : IId<string>
    {
        public EventRetentionFileModel(string id)
        {
            Id = id;
        }

        public string Id { get; protected set; }
    }
}
