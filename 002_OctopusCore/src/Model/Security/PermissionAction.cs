/*
 * Whether a permission entry allows or denies its action.
 */
namespace Octopus.Core.Model.Security
{
    public enum PermissionAction
    {
        Allow,
        Deny
    }
}
