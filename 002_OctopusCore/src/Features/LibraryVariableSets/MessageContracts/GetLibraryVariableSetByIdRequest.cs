/*
 * Defines a request to fetch a single library variable set by id within a space, and the response
 * wrapping the found set as a resource. Unlike the commands, it implements IRequest, pairing the
 * request with its response type for a read.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Variables;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.LibraryVariableSets;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.LibraryVariableSets.MessageContracts
{
    [MessageContract]
    public class GetLibraryVariableSetByIdRequest :
        IRequest<GetLibraryVariableSetByIdRequest, GetLibraryVariableSetByIdResponse>
    {
        protected GetLibraryVariableSetByIdRequest()
        {
        }

        /// <summary>
        /// Takes the id before the space, the reverse of GetLibraryVariableSetUsageRequest's
        /// constructor, so positional calls must follow this order.
        /// </summary>
        public GetLibraryVariableSetByIdRequest(LibraryVariableSetId id, SpaceId spaceId)
        {
            Id = id;
            SpaceId = spaceId;
        }

        [Required]
        public LibraryVariableSetId Id { get; set; }

        [Required]
        public SpaceId SpaceId { get; set; }
    }

    [MessageContract]
    public class GetLibraryVariableSetByIdResponse
    {
        protected GetLibraryVariableSetByIdResponse()
        {
        }

        public GetLibraryVariableSetByIdResponse(LibraryVariableSetResource libraryVariableSet)
        {
            LibraryVariableSet = libraryVariableSet;
        }

        [Required]
        public LibraryVariableSetResource LibraryVariableSet { get; set; }
    }
}
