namespace CalvaDor.Caching.Logo
{
    public enum LogoCachingPermissions
    {
        Current,
        /// <summary>
        /// Used where there is no authenticated user, for example on the login page.
        /// </summary>
        AllPermissions // Specially used when not authenticated. i.e on login page.
    }
}
