/*
 * Asks for the operating system shell names of deployment targets in one space. The space is the
 * only input, and the answer is a list of names.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;

[MessageContract]
public class GetDeploymentTargetOperatingSystemShellsAllRequest : IRequest<GetDeploymentTargetOperatingSystemShellsAllRequest, GetDeploymentTargetOperatingSystemShellsAllResponse>, ISpaceScoped
{
    public GetDeploymentTargetOperatingSystemShellsAllRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    /// <summary>
    /// The empty constructor leaves SpaceId null until it is set.
    /// </summary>
    protected GetDeploymentTargetOperatingSystemShellsAllRequest()
    {
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;
}
