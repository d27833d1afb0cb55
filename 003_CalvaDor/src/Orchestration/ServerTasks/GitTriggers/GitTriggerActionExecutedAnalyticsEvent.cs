/*
 * Describes a behavioural telemetry event named "Git Trigger Action Executed" that records one
 * action a Git trigger took for a release, stamped with a time the caller supplies.
 */
using System;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using Octopus.Core.Resources.Triggers;
using CalvaDor.MessageContracts.Features.ProjectTriggers;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace CalvaDor.Orchestration.ServerTasks.GitTriggers;

public class GitTriggerActionExecutedAnalyticsEvent : SystemBehaviouralAnalyticsEvent
{
    public GitTriggerActionExecutedAnalyticsEvent(
        DateTimeOffset time,
        ProjectTriggerId projectTriggerId,
        ReleaseId releaseId,
        ProjectId projectId,
        TriggerActionType actionType,
        string[] deploymentActionTypes) : base("Git Trigger Action Executed", time)
    {
        // The three identifiers go through the anonymizing setter, while the action type and the
        // deployment action type list are recorded as given.
        SetAnonymizedEventProperty("Project Trigger Id", projectTriggerId.Value);
        SetAnonymizedEventProperty("Release Id", releaseId.Value);
        SetAnonymizedEventProperty("Project Id", projectId.Value);
        SetEventProperty("Trigger Action Type", actionType.ToString());
        SetEventProperty("Triggered Deployment Action Types", deploymentActionTypes);
    }
}
