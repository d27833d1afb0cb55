/*
 * Request for a page of worker pools in a space, filterable by a partial name and by explicit IDs,
 * and answered with a ResourceCollection in GetWorkerPoolsResponse.
 */
using System;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace Octopus.Core.Features.WorkerPools.MessageContracts
{
    [MessageContract]
    public class GetWorkerPoolsRequest : IRequest<GetWorkerPoolsRequest, GetWorkerPoolsResponse>, IOptionalPaginationRequest, ISpaceScoped
    {
        [Required]
        public SpaceId SpaceId { get; set; } = null!;

        [Optional] public string? PartialName { get; set; }

        /// <summary>
        /// Both paging values are nullable so a request may omit them; the pagination attributes
        /// attach validation and a description to each.
        /// </summary>
        [PaginationSkipValidator]
        [PaginationSkipDescription]
        [Optional]
        public int? Skip { get; set; }

        [PaginationTakeValidator]
        [PaginationTakeDescription(10)]
        [Optional]
        public int? Take { get; set; }

        [Optional] public WorkerPoolId[] Ids { get; set; } = Array.Empty<WorkerPoolId>();
    }
}
