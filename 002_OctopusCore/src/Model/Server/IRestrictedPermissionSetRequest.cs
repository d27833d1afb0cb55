/*
 * Supplies team membership plus space and system permissions, with separate space and system
 * permission sets for configuration use.
 */
namespace Octopus.Core.Model.Server
{
    public interface IRestrictedPermissionSetRequest
    {
        TeamMembership GetTeams();
        SpacePermissions GetSpacePermissions();
        SystemPermissions GetSystemPermissions();
        SpacePermissions GetSpacePermissionsForConfiguration();
        SystemPermissions GetSystemPermissionsForConfiguration();
    }
}
