/*
 * Response wrapping a PackageNoteListResource. It has only the one-argument constructor, so every
 * instance is built with a note list supplied.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Packages.MessageContracts
{
    [MessageContract]
    public class ListPackageNotesResponse
    {
        public ListPackageNotesResponse(PackageNoteListResource packageNotes)
        {
            PackageNotes = packageNotes;
        }

        [Required]
        public PackageNoteListResource PackageNotes { get; set; } = null!;
    }
}
