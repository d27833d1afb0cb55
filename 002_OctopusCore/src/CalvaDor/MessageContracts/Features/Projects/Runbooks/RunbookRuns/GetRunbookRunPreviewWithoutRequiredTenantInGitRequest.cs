using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Git;

namespace CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

/// <summary>
/// Previews a run of a runbook stored in Git, at a Git reference in an environment, optionally for a tenant: the steps it would run, the machines and the form to fill in.
/// </summary>
[MessageContract]
public class GetRunbookRunPreviewWithoutRequiredTenantInGitRequest : IRequest<GetRunbookRunPreviewWithoutRequiredTenantInGitRequest, GetRunbookRunPreviewWithoutRequiredTenantInGitResponse>, ISpaceScoped
{
    protected GetRunbookRunPreviewWithoutRequiredTenantInGitRequest()
    {
    }

    public GetRunbookRunPreviewWithoutRequiredTenantInGitRequest(SpaceId spaceId, ProjectId projectId, GitUnknownRef gitRef, RunbookId id, DeploymentEnvironmentId environment)
    {
        SpaceId = spaceId;
        ProjectId = projectId;
        GitRef = gitRef;
        Id = id;
        Environment = environment;
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;

    [Required]
    public ProjectId ProjectId { get; set; } = null!;

    [Required]
    public GitUnknownRef GitRef { get; set; } = null!;

    [Required]
    public RunbookId Id { get; set; } = null!;

    [Required]
    public DeploymentEnvironmentId Environment { get; set; } = null!;

    [Optional]
    public TenantId? Tenant { get; set; }

    [Optional]
    public bool IncludeDisabledSteps { get; set; }
}
