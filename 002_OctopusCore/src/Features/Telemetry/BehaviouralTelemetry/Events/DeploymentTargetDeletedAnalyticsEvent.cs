/*
 * Records removal of a deployment target as a system event with no user. It sends the machine id
 * anonymized, the endpoint's target type passed through
 * UseKubernetesAgentInsteadOfKubernetesTentacle, and the reason's display string.
 */
using System;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders.ExtensionMethods;
using Octopus.Core.Resources.Machines.Events;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events
{
    public class DeploymentTargetDeletedAnalyticsEvent : SystemBehaviouralAnalyticsEvent
    {
        public DeploymentTargetDeletedAnalyticsEvent(MachineResource machineResource, Endpoint endpoint, DeploymentTargetDeletionReason reason, DateTimeOffset time)
            : base("Deployment Target Deleted", time)
        {
            var machineId = machineResource.Id;
            // The target type is read from the endpoint argument, while the id comes from the
            // machine resource.
            var targetType = endpoint.DeploymentTargetType.Id.UseKubernetesAgentInsteadOfKubernetesTentacle();
                
            SetEventProperty("Resource Type", "Deployment Target");
            SetAnonymizedEventProperty("Target Id", machineId);
            SetEventProperty("Target Type", targetType);
            SetEventProperty("Target Deletion Reason", reason.ToDisplayString());
        }
    }
}
