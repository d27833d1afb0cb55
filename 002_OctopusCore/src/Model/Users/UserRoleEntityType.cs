namespace Octopus.Core.Model.Users
{
    /// <summary>
    /// The name the UserRole entity is stored under (its table), for attributes that need it as a constant.
    /// </summary>
    public static class UserRoleEntityType
    {
        public const string UserRole = "UserRole";
    }
}
