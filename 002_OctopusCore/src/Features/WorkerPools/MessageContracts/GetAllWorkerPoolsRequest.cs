/*
 * Request message asking for the worker pools of one space, optionally narrowed to a set of pool
 * IDs, and answered with GetAllWorkerPoolsResponse.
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
    public class GetAllWorkerPoolsRequest : IRequest<GetAllWorkerPoolsRequest, GetAllWorkerPoolsResponse>, ISpaceScoped
    {
        [Required]
        public SpaceId SpaceId { get; set; } = null!;

        /// <summary>
        /// Defaults to an empty array rather than null, so consumers can enumerate it without a
        /// null check.
        /// </summary>
        [Optional] public WorkerPoolId[] Ids { get; set; } = Array.Empty<WorkerPoolId>();
    }
}
