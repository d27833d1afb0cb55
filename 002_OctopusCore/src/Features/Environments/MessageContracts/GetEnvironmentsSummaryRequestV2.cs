/*
 * Carries the same space-scoped summary filters as GetEnvironmentsSummaryRequest plus an optional
 * Type filter, and is answered with GetEnvironmentsSummaryResponseV2. SpaceId is the only Required
 * member and the public constructor sets it. The collection filters default to empty arrays, the
 * partial-name strings to null, and the flags to false.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Features.Environments;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Environments.MessageContracts;

[MessageContract]
public class GetEnvironmentsSummaryRequestV2 : IRequest<GetEnvironmentsSummaryRequestV2,
    GetEnvironmentsSummaryResponseV2>, ISpaceScoped
{
    /// <summary>
    /// Protected, so code outside the type hierarchy must use the constructor that takes a space
    /// id; this one leaves SpaceId at its default.
    /// </summary>
    protected GetEnvironmentsSummaryRequestV2()
    {
    }
    
    public GetEnvironmentsSummaryRequestV2(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    [Required]
    public SpaceId SpaceId { get; set; }
    
    /// <summary>
    /// Each string-collection filter starts as an empty array, so an unsent filter is an empty
    /// collection, not null.
    /// </summary>
    [Optional]
    public IReadOnlyCollection<string> Roles { get; set; } = Array.Empty<string>();
    
    [Optional]
    public IReadOnlyCollection<string> ShellNames { get; set; } = Array.Empty<string>();
    
    [Optional]
    public IReadOnlyCollection<string> HealthStatuses { get; set; } = Array.Empty<string>();
    
    [Optional]
    public IReadOnlyCollection<string> CommStyles { get; set; } = Array.Empty<string>();
    
    /// <summary>
    /// MachinePartialName and PartialName are separate filters, and both stay null when not sent.
    /// </summary>
    [Optional]
    public string? MachinePartialName { get; set; }
    
    [Optional]
    public IReadOnlyCollection<string> DeploymentTargetTypes { get; set; } = Array.Empty<string>();
    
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
    
    /// <summary>
    /// Type is a nullable array with no initializer, so unlike the other collection filters it is
    /// null when not sent, and null is a different value from an empty array.
    /// </summary>
    [Optional]
    public EnvironmentType[]? Type { get; set; }
}
