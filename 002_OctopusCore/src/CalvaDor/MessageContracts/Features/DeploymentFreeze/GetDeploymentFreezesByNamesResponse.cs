using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Features.DeploymentFreeze;

/// <summary>
/// The deployment freezes found by name.
/// </summary>
[MessageContract]
public class GetDeploymentFreezesByNamesResponse
{
    [Required]
    public List<DeploymentFreezeResource> DeploymentFreezes { get; set; } = [];
}
