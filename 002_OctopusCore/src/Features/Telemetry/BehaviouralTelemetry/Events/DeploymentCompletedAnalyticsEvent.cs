/*
 * Records a finished deployment for a user. The project, deployment, release and environment ids
 * are anonymized, and the flags and step count are sent as text. Action types go out as a JSON
 * array, and process templates only when there is at least one.
 */
using System;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Users;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events
{
    public class DeploymentCompletedAnalyticsEvent : UserBehaviouralAnalyticsEvent
    {
        public DeploymentCompletedAnalyticsEvent(
            UserId userId,
            DateTimeOffset time,
            ProjectId projectId,
            DeploymentId deploymentId,
            ReleaseId releaseId,
            DeploymentEnvironmentId environmentId,
            string environmentType,
            bool isSuccessful,
            bool isFirstPhase,
            bool isLastPhase,
            string[] actions,
            bool retriesUsed,
            bool timeoutUsed,
            bool liveStatusAuthorized,
            int enabledStepsCount,
            ProcessTemplateUsageAnalytic[] processTemplates) : base("Deployment Completed", userId, time)
        {

            // Resource Type is a fixed label for every event of this class.
            SetEventProperty("Resource Type", "Deploy Release");
            SetAnonymizedEventProperty("Project Id", projectId.Value);
            SetAnonymizedEventProperty("Deployment Id", deploymentId.Value);
            SetAnonymizedEventProperty("Release Id", releaseId.Value);
            SetAnonymizedEventProperty("Environment Id", environmentId.Value);
            SetEventProperty("Environment Type", environmentType);
            // The bool overload stores "True" or "False", and the int overload turns an
            // enabledStepsCount of 4 into "4".
            SetEventProperty("Is Successful", isSuccessful);
            SetEventProperty("Is First Phase", isFirstPhase);
            SetEventProperty("Is Last Phase", isLastPhase);
            SetEventProperty("Action Types", actions);
            SetEventProperty("Retries Used", retriesUsed);
            SetEventProperty("Timeout Used", timeoutUsed);
            SetEventProperty("Live Status Authorized", liveStatusAuthorized);
            SetEventProperty("Enabled Steps Count", enabledStepsCount);

            // Each template's Id is anonymized later in GetEventProperties. An empty array adds
            // nothing, and a null array throws.
            SetAnonymizedEventPropertyIfNotEmpty("Process Templates", processTemplates);
        }
    }
}
