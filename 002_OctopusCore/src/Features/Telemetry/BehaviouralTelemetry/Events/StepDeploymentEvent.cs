/*
 * Describes one step's execution in a deployment as a "Step Deployment" user event. Project, step
 * and action ids and the machine name are stored anonymized. The step status, template,
 * worker-pool use, retry and timeout settings, phase position and container-image count are stored
 * as plain values. Target and worker details always appear, with "None" passed for a missing id.
 * Script source and execution container are added only under the conditions checked at the end of
 * the constructor.
 */
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Core.Resources;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;

public class StepDeploymentEvent : UserBehaviouralAnalyticsEvent
{
    public StepDeploymentEvent(
        UserId userId,
        ProjectId projectId,
        string stepId,
        string stepTemplateName,
        ActivityStatus stepStatus,
        bool isUsingWorkerPool,
        string executionContainer,
        DateTimeOffset time,
        string actionId,
        string actionType,
        bool retriesEnabled,
        string executionLocation,
        string? targetId,
        string targetType,
        string targetName,
        string? workerId,
        string workerType,
        string retryCount,
        string scriptSource,
        int referencedContainerImagesCount,
        bool isLastPhase,
        bool timeoutEnabled)
        : base("Step Deployment", userId, time)
    {
        SetAnonymizedEventProperty("Project Id",projectId.Value);
        SetAnonymizedEventProperty("Step Id", stepId);
        SetEventProperty("Resource Type", "Step Deployment");
        SetEventProperty("Step Template", stepTemplateName);
        // The status enum is recorded by its name via ToString.
        SetEventProperty("Step Deployment Status", stepStatus.ToString());
        SetEventProperty("Is Using Worker Pool", isUsingWorkerPool);
        SetAnonymizedEventProperty("Action Id", actionId);
        SetEventProperty("Action Type", actionType);
        SetEventProperty("Retries Enabled", retriesEnabled);
        // The retry count arrives as a string and is stored unchanged, unlike the int image count
        // on the next lines.
        SetEventProperty("Retry Count", retryCount);
        SetEventProperty("Timeout Enabled", timeoutEnabled);
        SetEventProperty("Number of Referenced Container Images", referencedContainerImagesCount);
        SetEventProperty("Is Last Phase", isLastPhase);

        SetEventProperty("Execution Location", executionLocation);
        SetAnonymizedEventProperty("Machine Name", targetName);
        // A null target id is handed to the IfNotNull setter with "None" as the third argument.
        // Worker id on the worker line is treated the same way.
        SetAnonymizedEventPropertyIfNotNull("Target Id", targetId, "None");
        SetEventProperty("Target Type", targetType);
        SetAnonymizedEventPropertyIfNotNull("Worker Id", workerId, "None");
        SetEventProperty("Worker Type", workerType);

        // An empty or null script source leaves "Script Source" unset.
        if (!scriptSource.IsNullOrEmpty())
        {
            SetEventProperty("Script Source", scriptSource);
        }

        // The container is recorded only for worker-pool execution. For example, isUsingWorkerPool
        // false with a non-empty container still omits "Execution Container".
        if (isUsingWorkerPool && !executionContainer.IsNullOrEmpty())
        {
            SetEventProperty("Execution Container", executionContainer);
        }
    }
}
