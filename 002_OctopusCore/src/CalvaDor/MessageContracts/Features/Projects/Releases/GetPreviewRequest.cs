using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Tenants;

namespace CalvaDor.MessageContracts.Features.Projects.Releases;

/// <summary>
/// Previews a deployment of a release to an environment, optionally for a tenant: the steps it would run, the machines and the form to fill in.
/// </summary>
[MessageContract]
public class GetPreviewRequest : IRequest<GetPreviewRequest, GetPreviewResponse>
{
    protected GetPreviewRequest()
    {
    }

    public GetPreviewRequest(ReleaseId releaseId, DeploymentEnvironmentId deploymentEnvironmentId)
    {
        ReleaseId = releaseId;
        DeploymentEnvironmentId = deploymentEnvironmentId;
    }

    [Required]
    public ReleaseId ReleaseId { get; set; } = null!;

    [Required]
    public DeploymentEnvironmentId DeploymentEnvironmentId { get; set; } = null!;

    [Optional]
    public TenantId? TenantId { get; set; }

    [Optional]
    public bool? IncludeDisabledSteps { get; set; }
}
