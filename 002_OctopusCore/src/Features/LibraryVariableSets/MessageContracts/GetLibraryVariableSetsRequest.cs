/*
 * Defines the query for listing library variable sets in a space, with optional filters by
 * project, ids, partial name and content type plus optional paging; the response wraps the results
 * in a ResourceCollection.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Validation;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.LibraryVariableSets;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.LibraryVariableSets.MessageContracts
{
    [MessageContract]
    public class GetLibraryVariableSetsRequest : IRequest<GetLibraryVariableSetsRequest, GetLibraryVariableSetsResponse>, IOptionalPaginationRequest
    {
        protected GetLibraryVariableSetsRequest()
        {
        }

        /// <summary>
        /// Sets only the space; every filter and paging value stays null until assigned.
        /// </summary>
        public GetLibraryVariableSetsRequest(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Optional]
        public ProjectId? ProjectId { get; set; }

        [Optional]
        public string[]? Ids { get; set; }

        [Optional]
        public string? PartialName { get; set; }
        
        /// <summary>
        /// Content type is a free string here, while the create command uses the
        /// VariableSetContentType enum.
        /// </summary>
        [Optional]
        public string? ContentType { get; set; }

        [PaginationSkipValidator]
        [PaginationSkipDescription]
        [Optional]
        public int? Skip { get; set; }

        [PaginationTakeValidator]
        [PaginationTakeDescription]
        [Optional]
        public int? Take { get; set; }
    }

    [MessageContract]
    public class GetLibraryVariableSetsResponse
    {
        protected GetLibraryVariableSetsResponse()
        {
        }

        public GetLibraryVariableSetsResponse(ResourceCollection<LibraryVariableSetResource> libraryVariableSets)
        {
            LibraryVariableSets = libraryVariableSets;
        }

        [Required]
        public ResourceCollection<LibraryVariableSetResource> LibraryVariableSets { get; set; }
    }
}
