/*
 * Event naming a library variable set snapshot whose references were deleted. The id is set once
 * at construction and is read-only.
 */
using Octopus.Core.Model.Variables;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Variables.MessageContracts;

[MessageContract]
public class LibraryVariableSetSnapshotReferencesDeletedEvent(VariableSetIdentifier libraryVariableSetSnapshotId)
    : IEvent
{
    public VariableSetIdentifier LibraryVariableSetSnapshotId { get; } = libraryVariableSetSnapshotId;
}
