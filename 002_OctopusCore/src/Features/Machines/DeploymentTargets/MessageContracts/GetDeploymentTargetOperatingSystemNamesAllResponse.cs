/*
 * Holds the list of operating system names answering
 * GetDeploymentTargetOperatingSystemNamesAllRequest.
 */
using CalvaDor.MessageContracts;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;

[MessageContract]
public class GetDeploymentTargetOperatingSystemNamesAllResponse
{
    public GetDeploymentTargetOperatingSystemNamesAllResponse(IList<string> names)
    {
        Names = names;
    }

    /// <summary>
    /// The empty constructor leaves Names null until its setter runs.
    /// </summary>
    protected GetDeploymentTargetOperatingSystemNamesAllResponse()
    {
    }

    [Required]
    public IList<string> Names { get; set; } = null!;
}
