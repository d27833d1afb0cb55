namespace Octopus.Core.Model.Users
{
    /// <summary>
    /// The name the UserFavouriteProject entity is stored under (its table), for attributes that need it as a constant.
    /// </summary>
    public static class UserFavouriteProjectEntityType
    {
        public const string UserFavouriteProject = "UserFavouriteProject";
    }
}
