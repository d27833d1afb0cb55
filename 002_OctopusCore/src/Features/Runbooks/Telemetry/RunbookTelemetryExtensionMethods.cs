/*
 * Holds shared helpers that add runbook identity and default-branch properties to user analytics
 * events, so each runbook event records them the same way.
 */
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using Octopus.Core.Model.Projects;
using Octopus.Git;

namespace Octopus.Core.Features.Runbooks.Telemetry;

public static class RunbookTelemetryExtensionMethods
{
    public static void SetRunbookIdProperties(this UserBehaviouralAnalyticsEvent analyticsEvent, RunbookIdentifier runbookId)
    {
        // Git ids record the slug as RunbookId plus the canonical ref name; database ids record
        // their value; any other identifier type adds nothing.
        if (runbookId is RunbookGitId gitRunbookId)
        {
            analyticsEvent.SetAnonymizedEventProperty("RunbookId", gitRunbookId.Slug);
            analyticsEvent.SetAnonymizedEventProperty("GitRef", gitRunbookId.GitRef.ToCanonicalName());
            analyticsEvent.SetEventProperty("Persistence", "Git");
        }
        else if (runbookId is RunbookDatabaseId dbRunbookId)
        {
            analyticsEvent.SetAnonymizedEventProperty("RunbookId", dbRunbookId.Value);
            analyticsEvent.SetEventProperty("Persistence", "Database");
        }
    }

    public static void SetRunbookDefaultBranch(this UserBehaviouralAnalyticsEvent analyticsEvent, bool? isDefaultBranch)
    {
        // Null means the branch is unknown or does not apply, so no property is added; otherwise
        // the boolean is stored in clear.
        if (isDefaultBranch is not null)
            analyticsEvent.SetEventProperty("Default Branch", isDefaultBranch.Value);
    }
}
