/*
 * Counts users toward a license limit by running one COUNT(*) over the user table with SQL filters
 * it builds, then adding one for a prospective new user. GetUsage joins a fixed active-user clause
 * with one clause per ignored email domain and one per ignored username. It applies the same
 * exclusions in memory to the new user through ShouldIgnoreNewUser.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Features.Licensing.Schemes.Policies
{
    public class UserLimitUsageCalculator
    {
        /// <summary>
        /// The table name is read from UserMap once, when the class is first used.
        /// </summary>
        private static readonly string TableName = new UserMap().TableName;

        internal static int GetUsage(
            IRawSqlQueryExecutor queryExecutor, 
            string[] userNamesToIgnore = null, 
            string[] emailDomainsToIgnore = null, 
            User newUserToAdd = null)
        {
            // Null lists become empty ones, which adds no extra clauses and lets
            // ShouldIgnoreNewUser enumerate them without a null check.
            userNamesToIgnore = userNamesToIgnore ?? new string[0];
            emailDomainsToIgnore = emailDomainsToIgnore ?? new string[0];

            // Union drops duplicate clauses, so a repeated name or domain adds only one condition;
            // the active-user clause is always present, so the WHERE is never empty.
            var whereClauses = new[] { IgnoreDisabledUsers() }
                .Union(IgnoreUsersWithEmailsInSpecialDomains(emailDomainsToIgnore))
                .Union(IgnoreUserWithSpecialNames(userNamesToIgnore));
            
            var query = $"SELECT COUNT(*) FROM [dbo].[{TableName}] WHERE {string.Join(" AND ", whereClauses)}";
            var existingUserCount = queryExecutor.ExecuteScalar<int>(query);

            // For 5 matching rows and an active new user who is in no ignore list, the result is
            // 6; with no new user it is 5.
            return existingUserCount + (ShouldIgnoreNewUser(newUserToAdd, userNamesToIgnore, emailDomainsToIgnore) ? 0 : 1);
        }

        private static string IgnoreDisabledUsers()
        {
            return "[IsActive] != 0";
        }

        private static IEnumerable<string> IgnoreUsersWithEmailsInSpecialDomains(string[] emailDomainsToIgnore)
        {
            // A null EmailAddress is kept in the count, since NOT LIKE alone would leave out rows
            // where it is NULL.
            return emailDomainsToIgnore.Select(domain => $"([EmailAddress] IS NULL OR [EmailAddress] NOT LIKE '%@{EscapeSqlLiteral(domain)}')");
        }

        private static IEnumerable<string> IgnoreUserWithSpecialNames(string[] userNamesToIgnore)
        {
            return userNamesToIgnore.Select(username => $"[Username] != '{EscapeSqlLiteral(username)}'");
        }

        private static string EscapeSqlLiteral(string value)
        {
            // Doubling single quotes keeps a value such as ab'c inside the literal, and null
            // becomes an empty literal.
            return (value ?? string.Empty).Replace("'", "''");
        }

        private static bool ShouldIgnoreNewUser(User newUserToAdd, string[] userNamesToIgnore, string[] emailDomainsToIgnore)
        {
            // The new user adds nothing in four cases: it is absent, it is inactive, its name is
            // listed (ignoring case), or its email, with null treated as empty, ends with an
            // ignored domain (ignoring case).
            return newUserToAdd == null ||
                   userNamesToIgnore.Contains(newUserToAdd.Username, StringComparer.OrdinalIgnoreCase) ||
                   emailDomainsToIgnore.Any(domain => (newUserToAdd.EmailAddress ?? string.Empty).EndsWith(domain, StringComparison.OrdinalIgnoreCase)) ||
                   !newUserToAdd.IsActive;
        }
    }
}
