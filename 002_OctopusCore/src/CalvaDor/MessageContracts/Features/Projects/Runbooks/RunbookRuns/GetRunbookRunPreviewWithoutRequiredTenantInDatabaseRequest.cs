using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

/// <summary>
/// Previews a run of a runbook stored in the database in an environment, optionally for a tenant: the steps it would run, the machines and the form to fill in.
/// </summary>
[MessageContract]
public class GetRunbookRunPreviewWithoutRequiredTenantInDatabaseRequest : IRequest<GetRunbookRunPreviewWithoutRequiredTenantInDatabaseRequest, GetRunbookRunPreviewWithoutRequiredTenantInDatabaseResponse>, ISpaceScoped
{
    protected GetRunbookRunPreviewWithoutRequiredTenantInDatabaseRequest()
    {
    }

    public GetRunbookRunPreviewWithoutRequiredTenantInDatabaseRequest(SpaceId spaceId, RunbookId id, DeploymentEnvironmentId environment)
    {
        SpaceId = spaceId;
        Id = id;
        Environment = environment;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public RunbookId Id { get; set; } = null!;

    [Required]
    public DeploymentEnvironmentId Environment { get; set; } = null!;

    [Optional]
    public TenantId? Tenant { get; set; }

    [Optional]
    public bool IncludeDisabledSteps { get; set; }
}
