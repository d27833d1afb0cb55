using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

/// <summary>
/// The promotion targets, in the order the environments were found.
/// </summary>
[MessageContract]
public class GetDeploymentPromotionTargetsResponseV1
{
    protected GetDeploymentPromotionTargetsResponseV1()
    {
    }

    public GetDeploymentPromotionTargetsResponseV1(List<DeploymentPromotionTarget> promotionTargets)
    {
        PromotionTargets = promotionTargets;
    }

    [Required]
    public List<DeploymentPromotionTarget> PromotionTargets { get; set; } = new();
}
