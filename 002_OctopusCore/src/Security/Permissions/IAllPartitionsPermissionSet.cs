/*
 * A user's permissions across all partitions, narrowed to one space or to the system partition by
 * the LimitTo methods. It also offers role checks and an authorization hash per user id.
 */
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Security.Permissions
{
    public interface IAllPartitionsPermissionSet
    {
        string AuthorizationHash(string userId);
        ISpacePartitionPermissionSet LimitToSpace(SpaceId spaceId);
        ISystemPartitionPermissionSet LimitToSystem();

        bool IsInRole(string roleId);
    }
}
