/*
 * Reports an Argo CD instance as a system event with no user. It records its discovered and
 * Octopus-managed application counts under an identifier built from the space id and the gateway
 * name.
 */
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;

public class ArgoCDInstanceReportedAnalyticsEvent : SystemBehaviouralAnalyticsEvent
{
    public ArgoCDInstanceReportedAnalyticsEvent(string gatewayName, SpaceId spaceId, int discoveredApplicationsCount, int octopusManagedApplicationsCount, DateTimeOffset time) : base("Argo CD Instance Reported", time)
    {
        // The space id's string form, a hyphen and the gateway name are joined before anonymizing.
        // As a result, the same gateway name in two spaces gives two distinct identifiers.
        SetAnonymizedEventProperty("Unique Identifier", spaceId + "-" + gatewayName);
        SetEventProperty("Number of discovered Applications", discoveredApplicationsCount);
        SetEventProperty("Number of Octopus Managed Applications", octopusManagedApplicationsCount);
    }
}
