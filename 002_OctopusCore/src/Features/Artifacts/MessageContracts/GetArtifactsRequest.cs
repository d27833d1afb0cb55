/*
 * Request for a list of artifacts in one space, with optional filters on what they concern, part
 * of the name and specific ids, plus sort order and optional paging, answered with a
 * GetArtifactsResponse.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
namespace Octopus.Core.Features.Artifacts.MessageContracts
{
    [MessageContract]
    public class GetArtifactsRequest : IRequest<GetArtifactsRequest, GetArtifactsResponse>, IOptionalPaginationRequest
    {
        protected GetArtifactsRequest()
        {
        }

        public GetArtifactsRequest(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        [Required]
        public SpaceId SpaceId { get; set; }
        [Optional]
        public string Regarding { get; set; }
        [Optional]
        public string PartialName { get; set; }
        /// <summary>
        /// Starts as an empty array rather than null when no ids are given.
        /// </summary>
        [Optional]
        public string[] Ids { get; set; } = Array.Empty<string>();
        /// <summary>
        /// Falls back to "desc" when the caller sets no order.
        /// </summary>
        [Optional]
        public string Order { get; set; } = "desc";
        /// <summary>
        /// Skip and Take are nullable, so leaving one unset is distinct from passing zero; their
        /// checks and descriptions come from the pagination attributes.
        /// </summary>
        [PaginationSkipValidator]
        [PaginationSkipDescription]
        [Optional]
        public int? Skip { get; set; }
        [PaginationTakeValidator]
        [PaginationTakeDescription]
        [Optional]
        public int? Take { get; set; }
    }
}
