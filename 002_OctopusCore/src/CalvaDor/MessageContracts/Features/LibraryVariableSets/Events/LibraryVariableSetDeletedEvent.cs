/*
 * Defines the event raised after a library variable set is deleted. The id is a plain string,
 * get-only, so only the constructor sets it.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.LibraryVariableSets.Events;

/// <summary>
/// A library variable set was deleted.
/// </summary>
[MessageContract]
public class LibraryVariableSetDeletedEvent : IEvent
{
    public LibraryVariableSetDeletedEvent(string libraryVariableSetId)
    {
        LibraryVariableSetId = libraryVariableSetId;
    }

    [Required]
    public string LibraryVariableSetId { get; }
}
