/*
 * Holds the list of shell names answering GetDeploymentTargetOperatingSystemShellsAllRequest. The
 * property is called Names, as in the operating system response.
 */
using CalvaDor.MessageContracts;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;

[MessageContract]
public class GetDeploymentTargetOperatingSystemShellsAllResponse
{
    public GetDeploymentTargetOperatingSystemShellsAllResponse(IList<string> names)
    {
        Names = names;
    }

    /// <summary>
    /// The empty constructor leaves Names null until its setter runs.
    /// </summary>
    protected GetDeploymentTargetOperatingSystemShellsAllResponse()
    {
    }

    [Required]
    public IList<string> Names { get; set; } = null!;
}
