/*
 * Records a user's creation of a deployment target. The event carries its anonymized id, a type
 * passed through UseKubernetesAgentInsteadOfKubernetesTentacle, and how the target was created.
 */
using System;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders.ExtensionMethods;
using CalvaDor.MessageContracts.Features.Users;
using DeploymentTargetModel = Octopus.Core.Model.Machines.DeploymentTargets.DeploymentTarget;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events
{
    public class DeploymentTargetCreatedAnalyticsEvent : UserBehaviouralAnalyticsEvent
    {
        public DeploymentTargetCreatedAnalyticsEvent(DeploymentTargetModel deploymentTarget, UserId userId, DateTimeOffset time)
            : base("Deployment Target Created", userId, time)
        {
            // IsDynamic is checked first, so a dynamic target that was also created by script
            // still counts as "Discovery". When neither flag is set, the method is "Api".
            var targetCreationMethod = deploymentTarget.IsDynamic ? "Discovery" : deploymentTarget.IsCreatedByScript ? "Script" : "Api";
            var targetType = deploymentTarget.Endpoint.DeploymentTargetType.Id.UseKubernetesAgentInsteadOfKubernetesTentacle();
                
            SetEventProperty("Resource Type", "Deployment Target");
            SetAnonymizedEventProperty("Target Id", deploymentTarget.Id);
            SetEventProperty("Target Type", targetType);
            SetEventProperty("Target Creation Method", targetCreationMethod);
        }
    }
}
