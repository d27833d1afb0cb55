/*
 * Holds a user's dashboard project and environment selections and favourites, each starting as an
 * empty collection, and derives the preference id from a user id.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Model.Users
{
    public class UserPreferences
    {
        public UserPreferences()
        {
            DashboardProjects = new ReferenceCollection();
            DashboardEnvironments = new ReferenceCollection();
            Favorites = new ReferenceCollection();
        }

        public string? Id { get; set; }

        public ReferenceCollection DashboardProjects { get; set; }

        public ReferenceCollection DashboardEnvironments { get; set; }
        
        public ReferenceCollection Favorites { get; set; }

        public static string GetPreferenceId(string userId)
        {
            // The whole id is lower-cased; e.g. "Users-1" becomes "preference-users-1".
            return ("preference-" + userId).ToLowerInvariant();
        }
    }
}
