/*
 * Describes a paged query over deployment freezes, answered by GetDeploymentFreezesResponse. The
 * public constructor sets only Skip and Take. Every filter is optional and is set afterwards
 * through its setter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.DeploymentFreezes.MessageContracts;

[MessageContract]
public class GetDeploymentFreezesRequest : IRequest<GetDeploymentFreezesRequest, GetDeploymentFreezesResponse>, IPaginationRequest, ISystemScoped
{
    protected GetDeploymentFreezesRequest()
    {
    }

    /// <summary>
    /// Skip 20 with Take 10 asks for the third block of ten results, items 21 to 30.
    /// </summary>
    public GetDeploymentFreezesRequest(int skip, int take)
    {
        Skip = skip;
        Take = take;
    }
        
    [Optional]
    public string PartialName { get; set; }

    [PaginationSkipValidator]
    [PaginationSkipDescription]
    [Required]
    public int Skip { get; set; }

    [PaginationTakeValidator]
    [PaginationTakeDescription]
    [Required]
    public int Take { get; set; }
        
    /// <summary>
    /// Nullable, so a request can leave this unset, which differs from an explicit false.
    /// </summary>
    [Optional]
    public bool? IncludeComplete { get; set; }

    [Optional]
    public string Status { get; set; }

    [Optional]
    public DateTimeOffset? EffectiveDate { get; set; }

    /// <summary>
    /// The id filters default to empty arrays rather than null, so an unset filter is an empty
    /// collection, though a caller can still assign null through the setter.
    /// </summary>
    [Optional]
    public IReadOnlyCollection<DeploymentFreezeId> Ids { get; set; } = Array.Empty<DeploymentFreezeId>();

    [Optional]
    public IReadOnlyCollection<ProjectId> ProjectIds { get; set; } = Array.Empty<ProjectId>();
        
    [Optional]
    public IReadOnlyCollection<TenantId> TenantIds { get; set; } = Array.Empty<TenantId>();
        
    [Optional]
    public IReadOnlyCollection<DeploymentEnvironmentId> EnvironmentIds { get; set; } = Array.Empty<DeploymentEnvironmentId>();
}
