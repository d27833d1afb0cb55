using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Versioning;

namespace CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

/// <summary>
/// Resolves environment names into the promotion targets that a project's release may be deployed to; every name must match an environment.
/// </summary>
[MessageContract]
public class GetDeploymentPromotionTargetsRequestV1 : IRequest<GetDeploymentPromotionTargetsRequestV1, GetDeploymentPromotionTargetsResponseV1>
{
    protected GetDeploymentPromotionTargetsRequestV1()
    {
    }

    public GetDeploymentPromotionTargetsRequestV1(DeploymentEnvironmentName[] environmentNames, ProjectName projectName, IVersion version)
    {
        EnvironmentNames = environmentNames;
        ProjectName = projectName;
        Version = version;
    }

    [Required]
    public DeploymentEnvironmentName[] EnvironmentNames { get; set; } = [];

    [Required]
    public ProjectName ProjectName { get; set; } = null!;

    [Required]
    public IVersion Version { get; set; } = null!;
}
