/*
 * Records an Argo CD step run within a deployment or runbook as a user analytics event. It extends
 * the action-invoked base with environment, tenant, snapshot, instance, Git and application
 * details, and with step configuration values. Identifiers, URIs and application names go through
 * the anonymized setters, while counts, flags and configuration values are stored plainly. The
 * three nested tiny types wrap case-insensitive configuration strings, and only their Value is
 * recorded.
 */
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;

public class ArgoCDActionInvokedAnalyticsEvent : ActionInvokedAnalyticsEvent
{
    public ArgoCDActionInvokedAnalyticsEvent(UserId userId, DateTimeOffset time, ProjectId projectId, DeploymentEnvironmentId environmentId, TenantId? tenantId, string id, string actionId, string actionType, bool isLastPhase, bool isSuccessful, ArgoCDGatewayId[] gatewayIds, string[] matchingApplications, string[] matchingApplicationTotalSourceCounts, string[] matchingApplicationMatchingSourceCounts, string[] updatedApplications, string[] updatedApplicationSourceCounts, ActivityStatus? stepStatus, bool timeoutEnabled, bool retriesEnabled, int? retryCount, string executionLocation, string snapshotId,
        bool isDeployment, int updatedImagesCount, string[] gitUris, int numberOfReferencedContainerImagesCount, StepVerificationConfiguration stepVerificationConfiguration, CommitMethodConfiguration commitMethodConfiguration, bool commitMethodEvaluated, TriggerSyncConfiguration triggerSyncConfigured, bool triggerSyncEvaluated) : base("Argo CD Action Invoked", userId,
        time, projectId, id, actionId, actionType, isLastPhase, isSuccessful)
    {
        // The setters return a value that allows chaining, so the whole property list is applied
        // in one expression inside the constructor.
        SetAnonymizedEventProperty("Environment Id", environmentId.Value)
            .SetAnonymizedEventPropertyIfNotNull("Tenant Id", tenantId?.Value)
            .SetAnonymizedEventProperty("Release or Runbook Snapshot Id", snapshotId)
            .SetAnonymizedEventProperty("Argo CD Instance Id", gatewayIds.Select(x => x.Value).OrderBy(g => g).ToArray())
            .SetAnonymizedEventProperty("Git URI", gitUris)
            .SetAnonymizedEventProperty("Matching Applications", matchingApplications.ToArray())
            .SetEventProperty("Matching Application Total Source Counts", matchingApplicationTotalSourceCounts.ToArray())
            .SetEventProperty("Matching Application Matching Source Counts", matchingApplicationMatchingSourceCounts.ToArray())
            .SetAnonymizedEventProperty("Updated Applications", updatedApplications.ToArray())
            .SetEventProperty("Updated Application Source Counts", updatedApplicationSourceCounts.ToArray())
            .SetEventProperty("IsDeployment", isDeployment.ToString())
            .SetEventPropertyIfNotNull("Step Status", stepStatus.HasValue ? stepStatus.Value.ToString() : null, "Unknown")
            .SetEventProperty("Execution Location", executionLocation)
            .SetEventProperty("Timeout Enabled", timeoutEnabled)
            .SetEventProperty("Retries Enabled", retriesEnabled)
            .SetEventPropertyIfNotNull("Retry Count", retryCount.HasValue ? retryCount.Value.ToString() : null)
            .SetEventProperty("Updated Images Count", updatedImagesCount)
            .SetEventProperty("Number of Referenced Container Images", numberOfReferencedContainerImagesCount)
            .SetEventProperty("Manifest Type", "Directory")
            .SetEventProperty("Step Verification Configuration", stepVerificationConfiguration.Value)
            .SetEventProperty("Commit Method Configuration", commitMethodConfiguration.Value)
            .SetEventProperty("Commit Method Evaluated", commitMethodEvaluated)
            .SetEventProperty("Trigger Sync Configured", triggerSyncConfigured.Value)
            .SetEventProperty("Trigger Sync Evaluated", triggerSyncEvaluated);
    }

    /// <summary>
    /// Wraps the step verification setting as a case-insensitive tiny type so it cannot be confused
    /// with the other string configuration values.
    /// </summary>
    public class StepVerificationConfiguration : Octopus.TinyTypes.CaseInsensitiveStringTinyType
    {
        public StepVerificationConfiguration(string value) : base(value) { }
    }

    public class CommitMethodConfiguration : Octopus.TinyTypes.CaseInsensitiveStringTinyType
    {
        public CommitMethodConfiguration(string value) : base(value) { }
    }

    public class TriggerSyncConfiguration : Octopus.TinyTypes.CaseInsensitiveStringTinyType
    {
        public TriggerSyncConfiguration(string value) : base(value) { }
    }
}
