/*
 * Lists the three audit stream destinations that a configuration can report through its Type
 * property.
 */
namespace Octopus.Core.Auditing.AuditStream;

public enum AuditStreamConfigurationType
{
    Splunk,
    SumoLogic,
    OpenTelemetry
}
