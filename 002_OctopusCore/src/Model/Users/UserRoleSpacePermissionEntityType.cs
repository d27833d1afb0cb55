namespace Octopus.Core.Model.Users
{
    /// <summary>
    /// The name the UserRoleSpacePermission entity is stored under (its table), for attributes that need it as a constant.
    /// </summary>
    public static class UserRoleSpacePermissionEntityType
    {
        public const string UserRoleSpacePermission = "UserRoleSpacePermission";
    }
}
