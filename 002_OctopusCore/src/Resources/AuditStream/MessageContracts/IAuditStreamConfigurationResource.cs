namespace Octopus.Core.Resources.AuditStream.MessageContracts
{
    /// <summary>
    /// Where audit events are streamed to, as the API shows it: one resource type per kind of
    /// stream (Splunk, Sumo Logic, OpenTelemetry). Read from JSON by the body's endpoint property
    /// (Serialization/Json/AuditStreamConfigurationConverter.cs).
    /// </summary>
    public interface IAuditStreamConfigurationResource
    {
    }
}
