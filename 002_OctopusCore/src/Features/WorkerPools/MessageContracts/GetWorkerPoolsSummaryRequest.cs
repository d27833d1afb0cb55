/*
 * Request for a summary of a space's worker pools, with optional filters on PartialName,
 * MachinePartialName, IsDisabled, Ids, ShellNames, CommStyles and HealthStatuses, plus the
 * HideEmptyWorkerPools flag.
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
    public class GetWorkerPoolsSummaryRequest : IRequest<GetWorkerPoolsSummaryRequest, GetWorkerPoolsSummaryResponse>, ISpaceScoped
    {
        protected GetWorkerPoolsSummaryRequest()
        {
        }

        public GetWorkerPoolsSummaryRequest(SpaceId spaceId)
        {
            SpaceId = spaceId;
        }

        [Required]
        public SpaceId SpaceId { get; set; } = null!;

        [Optional] public string? PartialName { get; set; }
        [Optional] public string? MachinePartialName { get; set; }
        /// <summary>
        /// The nullable booleans separate an omitted filter (null) from an explicit true or false.
        /// </summary>
        [Optional] public bool? IsDisabled { get; set; }
        /// <summary>
        /// Array filters default to empty arrays instead of null, so a request that omits them
        /// still has enumerable values.
        /// </summary>
        [Optional] public WorkerPoolId[] Ids { get; set; } = Array.Empty<WorkerPoolId>();
        [Optional] public string[] ShellNames { get; set; } = Array.Empty<string>();
        [Optional] public string[] CommStyles { get; set; } = Array.Empty<string>();
        [Optional] public string[] HealthStatuses { get; set; } = Array.Empty<string>();
        [Optional] public bool? HideEmptyWorkerPools { get; set; }
    }
}
