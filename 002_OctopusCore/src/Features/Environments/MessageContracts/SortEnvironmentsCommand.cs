/*
 * Command carrying an array of environment ids for a space, used to reorder those environments. It
 * is answered with SortEnvironmentsResponse, which carries no data.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Environments.MessageContracts;

[MessageContract]
public class SortEnvironmentsCommand : ICommand<SortEnvironmentsCommand, SortEnvironmentsResponse>, ISpaceScoped
{
    protected SortEnvironmentsCommand()
    {
    }
    
    public SortEnvironmentsCommand(SpaceId spaceId, DeploymentEnvironmentId[] environmentIds)
    {
        SpaceId = spaceId;
        EnvironmentIds = environmentIds;
    }

    [Required]
    public SpaceId SpaceId { get; set; }
    
    /// <summary>
    /// Has no initializer, so the protected constructor leaves it null; the public constructor
    /// stores the caller's array as it is.
    /// </summary>
    [Required]
    public DeploymentEnvironmentId[] EnvironmentIds { get; set; }
}
