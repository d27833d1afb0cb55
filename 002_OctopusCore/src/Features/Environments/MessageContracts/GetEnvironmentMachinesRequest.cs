/*
 * Asks for a page of the machines in one environment of a space, answered by
 * GetEnvironmentMachinesResponse. Eight string arrays, a partial name and a disabled flag act as
 * optional filters, and Skip and Take page the result. The constructor sets only the space and
 * environment, so filters and paging start at their initializers or null.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Environments.MessageContracts;

[MessageContract]
public class GetEnvironmentMachinesRequest : IRequest<GetEnvironmentMachinesRequest, GetEnvironmentMachinesResponse>, IOptionalPaginationRequest,
                                             ISpaceScoped
{
    /// <summary>
    /// Hold the values the Skip and Take descriptions name as defaults; a null Skip or Take means
    /// the request carries no paging value of its own.
    /// </summary>
    public const int DefaultSkip = 0;
    public const int DefaultTake = 20;

    /// <summary>
    /// Each filter array starts empty, so an unset filter reads as no entries rather than null.
    /// </summary>
    [Optional]
    public string[] Roles { get; set; } = Array.Empty<string>();

    [Optional]
    public string[] HealthStatuses { get; set; } = Array.Empty<string>();

    [Optional]
    public string[] CommStyles { get; set; } = Array.Empty<string>();

    [Optional]
    public string[] TenantIds { get; set; } = Array.Empty<string>();

    [Optional]
    public string[] TenantTags { get; set; } = Array.Empty<string>();

    [Optional]
    public string[] TargetTags { get; set; } = Array.Empty<string>();

    [Optional]
    public string[] DeploymentTargetTypes { get; set; } = Array.Empty<string>();

    [Optional]
    public string[] ShellNames { get; set; } = Array.Empty<string>();

    protected GetEnvironmentMachinesRequest()
    {
    }

    public GetEnvironmentMachinesRequest(SpaceId spaceId, DeploymentEnvironmentId id)
    {
        SpaceId = spaceId;
        Id = id;
    }

    [Required]
    [Description("ID of the space")]
    public SpaceId SpaceId { get; set; }

    [Required]
    [Description("ID of the Environment")]
    public DeploymentEnvironmentId Id { get; set; }

    [Optional]
    public string? PartialName { get; set; }

    [Optional]
    public bool? IsDisabled { get; set; }

    /// <summary>
    /// Range rejects negative values; for example Skip 40 with Take 20 asks for the 41st through
    /// 60th machines.
    /// </summary>
    [Range(0, Int32.MaxValue, ErrorMessage = "The 'skip' query parameter must be greater than or equal to 0.")]
    [Optional]
    [Description("Number of items to skip. Defaults to zero")]
    public int? Skip { get; set; }

    [Range(0, Int32.MaxValue, ErrorMessage = "The 'take' query parameter must be greater than or equal to 0.")]
    [Optional]
    [Description("Number of items per page. Defaults to 20")]
    public int? Take { get; set; }
}
