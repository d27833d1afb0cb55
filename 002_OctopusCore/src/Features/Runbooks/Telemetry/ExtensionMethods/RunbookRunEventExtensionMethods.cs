/*
 * Classifies a runbook run event as a completion event. Only the succeeded and failed event types
 * return true; every other event type returns false.
 */
using Octopus.Core.Features.Runbooks.MessageContracts;

namespace Octopus.Core.Features.Runbooks.Telemetry.ExtensionMethods
{
    public static class RunbookRunEventExtensionMethods
    {
        public static bool IsRunbookRunCompletionEvent(this RunbookRunEventV2 e)
        {
            return e.EventType switch
            {
                RunbookRunEventType.RunbookRunSucceeded => true,
                RunbookRunEventType.RunbookRunFailed => true,
                _ => false
            };
        }
    }
}
