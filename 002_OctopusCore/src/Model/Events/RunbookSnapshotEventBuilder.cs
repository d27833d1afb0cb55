/*
 * Builds the event for a published runbook snapshot, with a message linking the runbook, the
 * snapshot in parentheses and the project, followed by "was published".
 */
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Events
{
    public class RunbookSnapshotEventBuilder
    {
        public static EventBuilder<RunbookSnapshot> BuildRunbookSnapshotPublishedEvent(SpaceId spaceId,
            Project project,
            Runbook runbook,
            RunbookSnapshot runbookSnapshot)
        {
            return Event.Build(EventCategory.RunbookSnapshotPublished, runbookSnapshot.SpaceId)
                .AppendReference(runbook.Name, runbook.Id)
                .Append(" (").AppendReference(runbookSnapshot.Name, runbookSnapshot.Id).Append(") ")
                .Append("in ").AppendReference(project.Name, project.Id).Append(" was published")
                .ForModel(runbookSnapshot);
        }
    }
}
