/*
 * Defines the command to delete one library variable set, identified by its id together with its
 * space, and a response that carries no data back.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Variables;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.LibraryVariableSets.MessageContracts
{
    [MessageContract]
    public class DeleteLibraryVariableSetCommand
        : ICommand<DeleteLibraryVariableSetCommand, DeleteLibraryVariableSetResponse>
    {
        protected DeleteLibraryVariableSetCommand()
        {
        }

        public DeleteLibraryVariableSetCommand(LibraryVariableSetId id, SpaceId spaceId)
        {
            Id = id;
            SpaceId = spaceId;
        }

        [Required]
        public LibraryVariableSetId Id { get; set; }

        [Required]
        public SpaceId SpaceId { get; set; }
    }

    /// <summary>
    /// Has no members, so callers get nothing back beyond the response object itself.
    /// </summary>
    [MessageContract]
    public class DeleteLibraryVariableSetResponse
    {
    }
}
