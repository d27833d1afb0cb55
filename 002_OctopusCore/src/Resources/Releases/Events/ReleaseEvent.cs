/*
 * An immutable published message that records what happened, as a ReleaseEventType, and to which
 * release. Both values are set once in the constructor and expose no setter.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace Octopus.Core.Resources.Releases.Events
{
    /// <summary>
    /// Published when something happens to a release.
    /// </summary>
    [MessageContract]
    public class ReleaseEvent : IEvent
    {
        public ReleaseEvent(ReleaseEventType eventType, ReleaseId releaseId)
        {
            EventType = eventType;
            ReleaseId = releaseId;
        }

        public ReleaseEventType EventType { get; }

        public ReleaseId ReleaseId { get; }
    }
}
