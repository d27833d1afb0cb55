using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

/// <summary>
/// Previews a run of a runbook stored in the database in an environment, for a tenant: the steps it would run, the machines and the form to fill in.
/// </summary>
[MessageContract]
public class GetRunbookRunPreviewWithRequiredTenantInDatabaseRequest : IRequest<GetRunbookRunPreviewWithRequiredTenantInDatabaseRequest, GetRunbookRunPreviewWithRequiredTenantInDatabaseResponse>, ISpaceScoped
{
    protected GetRunbookRunPreviewWithRequiredTenantInDatabaseRequest()
    {
    }

    public GetRunbookRunPreviewWithRequiredTenantInDatabaseRequest(SpaceId spaceId, RunbookId id, DeploymentEnvironmentId environment, TenantId tenant)
    {
        SpaceId = spaceId;
        Id = id;
        Environment = environment;
        Tenant = tenant;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public RunbookId Id { get; set; } = null!;

    [Required]
    public DeploymentEnvironmentId Environment { get; set; } = null!;

    [Required]
    public TenantId Tenant { get; set; } = null!;

    [Optional]
    public bool IncludeDisabledSteps { get; set; }
}
