/*
 * Permissions within one space: restricted grants per permission, role checks, a test for any
 * permissions at all, and a contribution written to a StreamWriter for the authorization hash.
 */
using CalvaDor.MessageContracts.Features.Teams;
using System.Collections.Generic;
using System.IO;

namespace Octopus.Core.Security.Permissions;

public interface ISpacePartitionPermissionSet
{
    IEnumerable<RestrictedGrant> GetRestrictionsFor(Resources.Permission permission);
    void ContributeToAuthorizationHash(StreamWriter writer);
    bool HasAnyPermissions();
    bool IsInRole(string roleId);
}
