/*
 * Builds the Create Runbook analytics event for a user, recording the runbook's identity through
 * the shared helpers, the default-branch flag when known, and an anonymized project id.
 */
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Runbooks.Telemetry;

public class RunbookCreatedAnalyticsEvent : UserBehaviouralAnalyticsEvent
{
    public RunbookCreatedAnalyticsEvent(ProjectId projectId, RunbookIdentifier runbookId, bool? isDefaultBranch, UserId userId, DateTimeOffset time)
        : base("Create Runbook", userId, time)
    {
        RunbookTelemetryExtensionMethods.SetRunbookIdProperties(this, runbookId);
        // A null flag leaves the Default Branch property unset, as for database-stored runbooks.
        RunbookTelemetryExtensionMethods.SetRunbookDefaultBranch(this, isDefaultBranch);
        SetAnonymizedEventProperty("ProjectId", projectId.Value);
    }
}
