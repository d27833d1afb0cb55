/*
 * Records a Kubernetes live status snapshot for one deployment as a system event. Identifiers are
 * anonymized. Tenant and worker ids and the worker type are optional and are left out when
 * missing, while agent version, monitor enabled and monitor status fall back to "Unknown". The
 * target type goes through UseKubernetesAgentInsteadOfKubernetesTentacle, and the two resource
 * counts are sent as text.
 */
using System;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders.ExtensionMethods;
using Octopus.Core.Model.Machines.Endpoints;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Versioning;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events
{
    public class KubernetesLiveStatusUsageAnalyticsEvent : SystemBehaviouralAnalyticsEvent
    {
        public KubernetesLiveStatusUsageAnalyticsEvent(
            DateTimeOffset time,
            ProjectId projectId,
            DeploymentEnvironmentId environmentId,
            TenantId? tenantId,
            DeploymentId deploymentId,
            string releaseId,
            string deploymentTargetType,
            MachineId deploymentTargetId,
            string? workerType,
            MachineId? workerId,
            string kubernetesMonitorMode,
            IVersion agentVersion,
            bool? monitorEnabled,
            KubernetesMonitorStatus? monitorStatus,
            string deploymentHealth,
            int totalDesiredResourceCount,
            int totalLiveResourceCount) : base("Kubernetes Live Status Usage", time)
        {
            SetAnonymizedEventProperty("Project Id", projectId.Value);
            // No default is passed, so a null tenant id adds no property at all rather than a
            // placeholder. The same holds for the worker id and worker type below.
            SetAnonymizedEventPropertyIfNotNull("Tenant Id", tenantId?.Value);
            SetAnonymizedEventProperty("Environment Id", environmentId.Value);
            SetAnonymizedEventProperty("Deployment Id", deploymentId.Value);
            // The release id arrives as a plain string, so it is passed without .Value.
            SetAnonymizedEventProperty("Release Id", releaseId);
            SetAnonymizedEventProperty("Target Id", deploymentTargetId.Value);
            SetAnonymizedEventPropertyIfNotNull("Worker Id", workerId?.Value);
            SetEventProperty("Target Type", deploymentTargetType.UseKubernetesAgentInsteadOfKubernetesTentacle());
            SetEventPropertyIfNotNull("Worker Type", workerType);         
            SetEventProperty("Kubernetes Monitor Mode", kubernetesMonitorMode);
            SetEventProperty("Deployment Health", deploymentHealth);
            // The null check covers a null agentVersion, which yields "Unknown".
            SetEventProperty("Agent Version", agentVersion?.ToString() ?? "Unknown");
            // Example: true gives "True", and null gives "Unknown".
            SetEventProperty("Kubernetes Monitor Enabled", monitorEnabled.HasValue ? monitorEnabled.Value.ToString() : "Unknown");
            // When a status is present, the nullable's ToString gives the enum member name.
            SetEventProperty("Kubernetes Monitor Status", monitorStatus.HasValue ? monitorStatus.ToString() : "Unknown");
            SetEventProperty("Total Desired Resources", totalDesiredResourceCount);
            SetEventProperty("Total Live Resources", totalLiveResourceCount);
        }
    }
}
