/*
 * A root principal that can switch to a space principal for one space, or to the system principal.
 */
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Model.Users;

public interface ISinglePartitionPrincipal : IRootPrincipal
{
    ISpacePartitionPrincipal SwitchToSpacePrincipal(SpaceId spaceId);
    ISystemPartitionPrincipal SwitchToSystemPrincipal();
}
