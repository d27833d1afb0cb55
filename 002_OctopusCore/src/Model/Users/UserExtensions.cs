/*
 * Runs the database checks used before saving users: whether an email address is blank or not yet
 * taken, and whether a username already exists. Each check queries User documents and only asks
 * whether any row matches.
 */
using Nevermore;

namespace Octopus.Core.Model.Users
{
    public static class UserExtensions
    {
        public static bool IsEmailAddressEmptyOrUnique(IQueryExecutor queryExecutor, string emailAddress, string excludingUserId = null)
        {
            // Blank or whitespace addresses always pass, so any number of users may have no email.
            if (string.IsNullOrWhiteSpace(emailAddress))
            {
                return true;
            }

            var query = queryExecutor.Query<User>().Where("[EmailAddress] = @emailAddress").Parameter("emailAddress", emailAddress);

            if (excludingUserId != null)
            {
                query.Where("[Id] != @excludingUserId").Parameter("excludingUserId", excludingUserId);
            }

            if (!query.Any())
            {
                return true;
            }

            return false;
        }

        public static bool IsExistingUsername(IQueryExecutor queryExecutor, string username)
        {
            // This is a plain existence query on Username. Unlike the email check above, it makes
            // no blank check first.
            var existing = queryExecutor
                .Query<User>()
                .Where("[Username] = @username")
                .Parameter("username", username)
                .Any();

            if (existing)
                return true;
            
            return false;
        }
    }
}
