/*
 * Serves as the abstract base for action-invoked user events. Subclasses supply the event name.
 * The project, deployment and action ids go through the anonymized setter, while the action type
 * and the two flags are stored as plain text.
 */
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;

public abstract class ActionInvokedAnalyticsEvent : UserBehaviouralAnalyticsEvent
{
    protected ActionInvokedAnalyticsEvent(string eventName, UserId userId, DateTimeOffset time, ProjectId projectId, string id, string actionId, string actionType, bool isLastPhase, bool isSuccessful) : base(eventName, userId, time)
    {
        SetAnonymizedEventProperty("Project Id", projectId.Value);
        SetAnonymizedEventProperty("Deployment Id", id);
        SetAnonymizedEventProperty("Action Id", actionId);
        SetEventProperty("Action Type", actionType);
        // bool.ToString yields "True" or "False", so both flags are stored as these capitalized
        // strings.
        SetEventProperty("Is Successful", isSuccessful.ToString());
        SetEventProperty("Is Last Phase", isLastPhase.ToString());
    }
}
