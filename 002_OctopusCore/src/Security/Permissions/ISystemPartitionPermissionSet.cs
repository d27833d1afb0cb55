/*
 * System-partition permissions: a plain yes/no per permission with no restriction list, plus role
 * checks and a hash contribution.
 */
using CalvaDor.MessageContracts.Features.Teams;
using System.IO;

namespace Octopus.Core.Security.Permissions
{
    public interface ISystemPartitionPermissionSet
    {
        bool HasPermission(Resources.Permission systemPermission);
        void ContributeToAuthorizationHash(StreamWriter writer);
        bool IsInRole(string roleId);
    }
}
