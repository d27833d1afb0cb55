/*
 * Returns one page of deployment freezes with a count. The constructor takes the collection and
 * Count separately and does not check one against the other, so Count need not equal the number of
 * items in DeploymentFreezes.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;

namespace Octopus.Core.Features.DeploymentFreezes.MessageContracts;

[MessageContract]
public class GetDeploymentFreezesResponse
{
    protected GetDeploymentFreezesResponse()
    {
    }

    public GetDeploymentFreezesResponse(IReadOnlyCollection<DeploymentFreezeResource> deploymentFreezes, int count)
    {
        DeploymentFreezes = deploymentFreezes;
        Count = count;
    }

    [Required]
    public IReadOnlyCollection<DeploymentFreezeResource> DeploymentFreezes { get; set; }

    [Required]
    public int Count { get; set; }
}
