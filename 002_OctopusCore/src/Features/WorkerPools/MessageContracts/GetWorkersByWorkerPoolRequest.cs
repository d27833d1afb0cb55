/*
 * Request for a page of the workers in one worker pool of a space, with optional filters on name,
 * shell, operating system, deployment target type, health status, CommStyles and disabled state.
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
    public class GetWorkersByWorkerPoolRequest : IRequest<GetWorkersByWorkerPoolRequest, GetWorkersByWorkerPoolResponse>, IOptionalPaginationRequest, ISpaceScoped
    {
        protected GetWorkersByWorkerPoolRequest()
        {
        }

        /// <summary>
        /// The public constructor fills the two required identifiers; every filter and paging value
        /// keeps its empty or null default until it is set.
        /// </summary>
        public GetWorkersByWorkerPoolRequest(SpaceId spaceId, WorkerPoolId id)
        {
            SpaceId = spaceId;
            Id = id;
        }

        [Required]
        public SpaceId SpaceId { get; set; } = null!;

        [Required] public WorkerPoolId Id { get; set; } = null!;

        [Optional] public string? PartialName { get; set; } = null;
        [Optional] public string[] ShellNames { get; set; } = Array.Empty<string>();
        [Optional] public string[] OperatingSystemNames { get; set; } = Array.Empty<string>();
        [Optional] public string[] DeploymentTargetTypes { get; set; } = Array.Empty<string>();
        [Optional] public string[] HealthStatuses { get; set; } = Array.Empty<string>();
        [Optional] public string[] CommStyles { get; set; } = Array.Empty<string>();
        /// <summary>
        /// IsDisabled is nullable, so null leaves the disabled state unspecified rather than
        /// meaning false.
        /// </summary>
        [Optional] public bool? IsDisabled { get; set; }

        [PaginationSkipValidator]
        [PaginationSkipDescription]
        [Optional]
        public int? Skip { get; set; }

        [PaginationTakeValidator]
        [PaginationTakeDescription(20)]
        [Optional]
        public int? Take { get; set; }
    }
}
