using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.DeploymentFreeze;

/// <summary>
/// Finds the deployment freezes whose names match, in part, any of the names given.
/// </summary>
[MessageContract]
public class GetDeploymentFreezesByNamesRequest : IRequest<GetDeploymentFreezesByNamesRequest, GetDeploymentFreezesByNamesResponse>, ISystemScoped
{
    protected GetDeploymentFreezesByNamesRequest()
    {
    }

    public GetDeploymentFreezesByNamesRequest(string[] deploymentFreezeNames)
    {
        DeploymentFreezeNames = deploymentFreezeNames;
    }

    [Required]
    public string[] DeploymentFreezeNames { get; set; } = [];
}
