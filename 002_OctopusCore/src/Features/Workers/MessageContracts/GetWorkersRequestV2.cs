/*
 * Carries the same filters and paging fields as GetWorkersRequest but is answered with
 * GetWorkersResponseV2, which adds counts per health status. Filter arrays default to empty.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Routes;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace Octopus.Core.Features.Workers.MessageContracts;

[MessageContract]
public class GetWorkersRequestV2 : IRequest<GetWorkersRequestV2, GetWorkersResponseV2>, IOptionalPaginationRequest, ISpaceScoped
{
    /// <summary>
    /// Outside code must use the public constructor, which always sets SpaceId.
    /// </summary>
    protected GetWorkersRequestV2()
    {
    }

    public GetWorkersRequestV2(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    /// <summary>
    /// Empty arrays are the default, so handlers can read the filters without null checks.
    /// </summary>
    [Optional] public string[] Ids { get; set; } = [];

    [Optional] public WorkerPoolId[] WorkerPoolIds { get; set; } = [];

    [Optional] public string[] ShellNames { get; set; } = [];

    [Optional] public string[] OperatingSystemNames { get; set; } = [];

    [Optional] public string[] HealthStatuses { get; set; } = [];

    [Optional] public string[] CommStyles { get; set; } = [];

    [Required] public SpaceId SpaceId { get; set; }

    [Optional] public string? PartialName { get; set; }

    [Optional] public string? Name { get; set; }

    /// <summary>
    /// A null IsDisabled leaves the disabled state unfiltered, because the property is nullable.
    /// </summary>
    [Optional] public bool? IsDisabled { get; set; }
    
    /// <summary>
    /// Skip and Take are nullable and each has its own pagination validator attribute.
    /// </summary>
    [PaginationSkipValidator]
    [PaginationSkipDescription]
    [Optional] public int? Skip { get; set; }

    [PaginationTakeValidator]
    [PaginationTakeDescription]
    [Optional] public int? Take { get; set; }
}
