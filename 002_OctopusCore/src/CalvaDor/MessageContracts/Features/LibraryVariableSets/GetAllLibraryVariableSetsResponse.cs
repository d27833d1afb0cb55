/*
 * Defines the reply that lists library variable sets as an array of LibraryVariableSetResource.
 * The public constructor stores the given array as is, while the empty protected one leaves it
 * null.
 */
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.LibraryVariableSets;

/// <summary>
/// The shared variable sets found, ordered by name.
/// </summary>
[MessageContract]
public class GetAllLibraryVariableSetsResponse
{
    protected GetAllLibraryVariableSetsResponse()
    {
    }

    public GetAllLibraryVariableSetsResponse(LibraryVariableSetResource[] libraryVariableSets)
    {
        LibraryVariableSets = libraryVariableSets;
    }

    [Required]
    public LibraryVariableSetResource[] LibraryVariableSets { get; set; } = default!;
}
