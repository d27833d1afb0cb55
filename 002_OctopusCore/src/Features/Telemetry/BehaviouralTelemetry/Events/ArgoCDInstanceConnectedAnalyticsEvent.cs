/*
 * System behavioural analytics event named "Argo CD Instance Connected". It records three counts
 * as event properties: registered instances, discovered applications, and Octopus-managed
 * applications.
 */
using System;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;

public class ArgoCDInstanceConnectedAnalyticsEvent : SystemBehaviouralAnalyticsEvent
{
    public ArgoCDInstanceConnectedAnalyticsEvent(ArgoCDGatewayId[] instanceIds, int discoveredApplicationsCount, int octopusManagedApplicationsCount, DateTimeOffset time) : base("Argo CD Instance Connected", time)
    {
        // Only the number of instance ids is recorded, never the ids themselves; three ids record
        // the value 3.
        SetEventProperty("Number of registered Argo instances", instanceIds.Length);
        SetEventProperty("Number of discovered Applications", discoveredApplicationsCount);
        SetEventProperty("Number of discovered Octopus Applications", octopusManagedApplicationsCount);
    }
}
