namespace Octopus.Core.Model.Users
{
    /// <summary>
    /// The name the UserRoleSystemPermission entity is stored under (its table), for attributes that need it as a constant.
    /// </summary>
    public static class UserRoleSystemPermissionEntityType
    {
        public const string UserRoleSystemPermission = "UserRoleSystemPermission";
    }
}
