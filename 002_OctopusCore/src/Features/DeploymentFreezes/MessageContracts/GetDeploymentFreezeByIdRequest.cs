/*
 * Defines a request that looks up one deployment freeze by its identifier, and the response that
 * returns it. The request carries only the Id and names GetDeploymentFreezeByIdResponse as its
 * reply through IRequest. The response has the same fields as the create response. Its
 * constructors keep both scope collections non-null: the protected one assigns empty ones, and the
 * public one swaps null arguments for empty ones.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using CalvaDor.MessageContracts.Features.DeploymentFreeze.RecurringSchedule;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.DeploymentFreezes.MessageContracts;

[MessageContract]
public class GetDeploymentFreezeByIdRequest : IRequest<GetDeploymentFreezeByIdRequest, GetDeploymentFreezeByIdResponse>, ISystemScoped
{
    protected GetDeploymentFreezeByIdRequest()
    {
    }

    public GetDeploymentFreezeByIdRequest(DeploymentFreezeId id)
    {
        Id = id;
    }

    [Required]
    public DeploymentFreezeId Id { get; set; }
}

[MessageContract]
public class GetDeploymentFreezeByIdResponse
{
    /// <summary>
    /// Runs after the property initializers, so both scopes are set again to fresh empty
    /// collections, keeping them non-null for any object built through this constructor.
    /// </summary>
    protected GetDeploymentFreezeByIdResponse()
    {
        ProjectEnvironmentScope = new Dictionary<ProjectId, ReferenceCollection<DeploymentEnvironmentId>>();
        TenantProjectEnvironmentScope = new ReferenceCollection<TenantProjectEnvironment>();
    }

    public GetDeploymentFreezeByIdResponse(DeploymentFreezeId id,
        string name,
        DateTimeOffset start,
        DateTimeOffset end,
        Dictionary<ProjectId, ReferenceCollection<DeploymentEnvironmentId>> projectEnvironmentScope,
        ReferenceCollection<TenantProjectEnvironment> tenantProjectEnvironments,
        RecurringScheduleResource recurringSchedule,
        string ownerId,
        string description)
    {
        Id = id;
        Name = name;
        Start = start;
        End = end;
        ProjectEnvironmentScope = projectEnvironmentScope ?? new Dictionary<ProjectId, ReferenceCollection<DeploymentEnvironmentId>>();
        // The parameter is named tenantProjectEnvironments rather than
        // tenantProjectEnvironmentScope, but it fills the same property as in the other contracts.
        TenantProjectEnvironmentScope = tenantProjectEnvironments ?? new ReferenceCollection<TenantProjectEnvironment>();
        RecurringSchedule = recurringSchedule;
        OwnerId = ownerId;
        Description = description;
    }

    [Required]
    public DeploymentFreezeId Id { get; set; }

    [Required]
    public string Name { get; set; }

    [Required]
    public DateTimeOffset Start { get; set; }

    [Required]
    public DateTimeOffset End { get; set; }

    [Optional]
    public Dictionary<ProjectId, ReferenceCollection<DeploymentEnvironmentId>> ProjectEnvironmentScope { get; protected set; } = new();
        
    [Optional]
    public ReferenceCollection<TenantProjectEnvironment> TenantProjectEnvironmentScope { get; protected set; } = new();

    [Optional]
    public RecurringScheduleResource RecurringSchedule { get; protected set; }

    /// <summary>
    /// Unlike the create and modify responses, OwnerId and Description keep public setters here, so
    /// they can be changed after construction.
    /// </summary>
    [Optional]
    [SwaggerIgnore]
    public string OwnerId { get; set; }

    [Optional]
    public string Description { get; set; }
}
