using CalvaDor.MessageContracts;

namespace Octopus.Core.DomainEvents
{
    /// <summary>
    /// What happened to a package version's build information.
    /// </summary>
    public enum BuildInformationEventType
    {
        Added,
        Modified
    }

    /// <summary>
    /// Published when build information is added or modified; the id is the stored build
    /// information document's id, as a plain string.
    /// </summary>
    [MessageContract]
    public class BuildInformationEvent : IEvent
    {
        public BuildInformationEvent(BuildInformationEventType eventType, string packageVersionBuildInformationId)
        {
            EventType = eventType;
            PackageVersionBuildInformationId = packageVersionBuildInformationId;
        }

        public BuildInformationEventType EventType { get; }

        public string PackageVersionBuildInformationId { get; }
    }
}
