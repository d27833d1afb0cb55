/*
 * The user identity a persistence operation runs as: the current user, a user with all
 * permissions, or the system runner.
 */
namespace Octopus.Core.Persistence;

public enum UserContext
{
    Current,
    UserWithAllPermissions,
    SystemRunner
}
