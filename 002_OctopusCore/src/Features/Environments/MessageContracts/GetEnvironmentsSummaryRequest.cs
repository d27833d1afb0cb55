/*
 * Describes a space-scoped request for an environments summary, answered with
 * GetEnvironmentsSummaryResponse. SpaceId is the only Required member, and the public constructor
 * sets it. Every other member is an Optional filter. The collection filters start as empty arrays,
 * the two partial-name strings start as null, and the two flags start as false.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Environments.MessageContracts;

[MessageContract]
public class GetEnvironmentsSummaryRequest : IRequest<GetEnvironmentsSummaryRequest,
    GetEnvironmentsSummaryResponse>, ISpaceScoped
{
    /// <summary>
    /// This constructor is protected, so code outside the type hierarchy cannot create a request
    /// without a space id; it leaves SpaceId at its default.
    /// </summary>
    protected GetEnvironmentsSummaryRequest()
    {
    }
    
    public GetEnvironmentsSummaryRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; set; }
    
    /// <summary>
    /// Array.Empty supplies a zero-length array, so an unset filter reads as an empty collection
    /// rather than null unless a caller assigns null.
    /// </summary>
    [Optional]
    public IReadOnlyCollection<string> Roles { get; set; } = Array.Empty<string>();
    
    [Optional]
    public IReadOnlyCollection<string> ShellNames { get; set; } = Array.Empty<string>();
    
    [Optional]
    public IReadOnlyCollection<string> HealthStatuses { get; set; } = Array.Empty<string>();
    
    [Optional]
    public IReadOnlyCollection<string> CommStyles { get; set; } = Array.Empty<string>();
    
    [Optional]
    public string? MachinePartialName { get; set; }
    
    [Optional]
    public IReadOnlyCollection<string> DeploymentTargetTypes { get; set; } = Array.Empty<string>();
    
    /// <summary>
    /// A plain bool cannot tell an omitted flag from an explicit false.
    /// </summary>
    [Optional]
    public bool IsDisabled { get; set; }
    
    [Optional]
    public bool HideEmptyEnvironments { get; set; }
    
    [Optional]
    public IReadOnlyCollection<string> TenantTags { get; set; } = Array.Empty<string>();
    
    [Optional]
    public IReadOnlyCollection<string> TenantIds { get; set; } = Array.Empty<string>();
    
    [Optional]
    public IReadOnlyCollection<string> Ids { get; set; } = Array.Empty<string>();
    
    [Optional]
    public IReadOnlyCollection<string> EnvironmentTags { get; set; } = Array.Empty<string>();
    
    [Optional]
    public IReadOnlyCollection<string> TargetTags { get; set; } = Array.Empty<string>();
    
    [Optional]
    public string? PartialName { get; set; }
}
