/*
 * Holds a user's selected dashboard projects and environments and their favorites, stored under an
 * id derived from the user id.
 */
namespace Octopus.Core.Model
{
    public class UserPreferences
    {
        public UserPreferences()
        {
            DashboardProjects = new DocumentReferenceCollection();
            DashboardEnvironments = new DocumentReferenceCollection();
            Favorites = new DocumentReferenceCollection();
        }

        public string Id { get; set; }
        public DocumentReferenceCollection DashboardProjects { get; set; }
        public DocumentReferenceCollection DashboardEnvironments { get; set; }
        public DocumentReferenceCollection Favorites { get; set; }

        public static string GetPreferenceId(string userId)
        {
            // The whole id is lowercased, so "Users-1" gives "preference-users-1" and user ids
            // that differ only in case map to the same document.
            return ("preference-" + userId).ToLowerInvariant();
        }
    }
}
