/*
 * Flat event describing a new release by its version, the id and name of its project and channel,
 * and the creator's name.
 */
namespace Octopus.Core.DomainEvents.Events
{
    public class ReleaseCreatedEvent : DomainEvent
    {
        public string ChannelId { get; set; }
        public string Channel { get; set; }
        public string CreatedBy { get; set; }
        public string ProjectId { get; set; }
        public string Project { get; set; }
        public string Version { get; set; }
    }
}
