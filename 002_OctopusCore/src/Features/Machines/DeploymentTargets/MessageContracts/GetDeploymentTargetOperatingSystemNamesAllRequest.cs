/*
 * Asks for the operating system names in use by deployment targets in one space. The space is the
 * only input, and the answer is a list of names.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using System.ComponentModel.DataAnnotations;

namespace Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;

[MessageContract]
public class GetDeploymentTargetOperatingSystemNamesAllRequest : IRequest<GetDeploymentTargetOperatingSystemNamesAllRequest, GetDeploymentTargetOperatingSystemNamesAllResponse>, ISpaceScoped
{
    public GetDeploymentTargetOperatingSystemNamesAllRequest(SpaceId spaceId)
    {
        SpaceId = spaceId;
    }

    /// <summary>
    /// The empty constructor leaves SpaceId null until it is set.
    /// </summary>
    protected GetDeploymentTargetOperatingSystemNamesAllRequest()
    {
    }

    [Required]
    public SpaceId SpaceId { get; set; } = null!;
}
