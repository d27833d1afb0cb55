/*
 * Defines two action-invoked events. Each passes a fixed event name and the shared action fields
 * to ActionInvokedAnalyticsEvent, then adds its step-specific properties. The Kubernetes event
 * records deployment settings, counts, execution location and optional Git details. It anonymizes
 * identifiers such as the snapshot, target, worker, Git URL, commit and reference, and sends the
 * rest as given or as text. The Helm event adds only the Helm version.
 */
using System;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders.ExtensionMethods;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders;
using CalvaDor.MessageContracts.Features.GitCredentials;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Users;


namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events
{
    /// <summary>
    /// An analytics event that captures interactions with K8s Steps 
    /// </summary>
    public class KubernetesActionInvokedAnalyticsEvent : ActionInvokedAnalyticsEvent
    {
        /// <summary>
        /// Counts and booleans are converted to text here. For example, two paths give "Path Count"
        /// = "2", and bools become "True" or "False".
        /// </summary>
        public KubernetesActionInvokedAnalyticsEvent(
            UserId userId,
            DateTimeOffset time,
            ProjectId projectId,
            string id,
            string actionId,
            string actionType,
            bool isLastPhase,
            bool isSuccessful,
            bool isDeployment,
            string? snapshotId,
            string deploymentStrategy,
            string objectStatusCheckEnabled,
            string executionTimeout,
            string waitForJobs,
            string? gitUrl,
            string? gitSource,
            string? gitCommit,
            string? gitReference,
            GitCredentialType? gitCredentialType,
            string? gitRepositorySource,
            string yamlSource,
            int pathCount,
            bool variablesInPaths,
            string globPathsUsed,
            bool variableSubstituted,
            int referencedPackagesCount,
            int referencedContainerImagesCount,
            ExecutionInfoProperties executionProperties) : base(
            "Kubernetes Step Invoked",
            userId,
            time,
            projectId,
            id,
            actionId,
            actionType,
            isLastPhase,
            isSuccessful)
        {
            // IsDeployment is recorded only alongside a snapshot id. Without a snapshot, neither
            // property is sent, whatever isDeployment holds.
            if (snapshotId != null)
            {
                SetAnonymizedEventProperty("Release or Runbook Snapshot Id", snapshotId);
                SetEventProperty("IsDeployment", isDeployment.ToString());
            }

            SetEventProperty("Deployment Strategy", deploymentStrategy);
            SetEventProperty("Object Status Enabled", objectStatusCheckEnabled);
            SetEventProperty("Execution Timeout", executionTimeout);
            SetEventProperty("Wait for Jobs", waitForJobs);
            SetEventProperty("YAML Source", yamlSource);
            SetEventProperty("Path Count", pathCount.ToString());
            SetEventProperty("Glob Paths Used", globPathsUsed);
            SetEventProperty("Variables In Paths", variablesInPaths.ToString());
            SetEventProperty("Substitute Variables in Templates", variableSubstituted.ToString());
            SetEventProperty("Number of Referenced Packages", referencedPackagesCount.ToString());
            SetEventProperty("Number of Referenced Container Images", referencedContainerImagesCount.ToString());

            // Execution location and the target and worker types are always sent. A missing target
            // or worker id is replaced by the plain string "None" rather than going through the
            // anonymizer.
            SetEventProperty("Execution Location", executionProperties.Location);
            SetAnonymizedEventPropertyIfNotNull("Target Id", executionProperties.TargetId, "None");
            SetEventProperty("Target Type", executionProperties.TargetType);
            SetAnonymizedEventPropertyIfNotNull("Worker Id", executionProperties.WorkerId, "None");
            SetEventProperty("Worker Type", executionProperties.WorkerType);


            // Sends the enum member name; with no credential type the property is left out.
            if (gitCredentialType.HasValue)
                SetEventProperty("Git Credential Type", gitCredentialType.Value.ToString());

            // Each Git property is sent only when present. URL, commit and reference go through
            // the anonymizer, while source and repository source are sent as given.
            if (gitUrl != null) SetAnonymizedEventProperty("Git Url", gitUrl);
            if (gitSource != null) SetEventProperty("Git Source", gitSource);
            if (gitCommit != null) SetAnonymizedEventProperty("Git Commit", gitCommit);
            if (gitReference != null) SetAnonymizedEventProperty("Git Reference", gitReference);
            if (gitRepositorySource != null) SetEventProperty("Git Repository Source", gitRepositorySource);
        }
    }

    /// <summary>
    /// An analytics event that captures interactions with              
    /// Helm Steps 
    /// </summary>
    public class HelmActionInvokedAnalyticsEvent : ActionInvokedAnalyticsEvent
    {
        /// <summary>
        /// Adds only the Helm version text, on top of the fields handed to the base constructor.
        /// </summary>
        public HelmActionInvokedAnalyticsEvent(
            UserId userId,
            DateTimeOffset time,
            ProjectId projectId,
            string id,
            string actionId,
            string actionType,
            bool isLastPhase,
            bool isSuccessful,
            string helmVersion) : base(
            "Helm Action Invoked",
            userId,
            time,
            projectId,
            id,
            actionId,
            actionType,
            isLastPhase,
            isSuccessful)
        {
            SetEventProperty("Helm Version", helmVersion);
        }
    }
}
