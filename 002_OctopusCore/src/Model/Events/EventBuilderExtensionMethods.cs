/*
 * Appends a runbook name to an event message, as a linked reference only when the identifier is a
 * RunbookDatabaseId, otherwise as plain text followed by a space.
 */
using Octopus.Core.Model.Projects;

namespace Octopus.Core.Model.Events
{
    public static class EventBuilderExtensionMethods
    {
        public static EventBuilder AppendRunbook(this EventBuilder eventBuilder, string runbookName, RunbookIdentifier runbookId)
        {
            if (runbookId is RunbookDatabaseId)
                eventBuilder.AppendReference(runbookName, runbookId);
            else
                eventBuilder.Append(runbookName + " ");

            return eventBuilder;
        }
    }
}
