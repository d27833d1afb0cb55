/*
 * Counts users for a user limit, and active users from recent events, using raw SQL built from
 * conditions. Each ignore list becomes one parameterised condition per entry, and the conditions
 * are joined with AND. The helpers fill the shared parameters dictionary while they build the
 * conditions.
 */
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Features.Licensing.Schemes.Policies;

public class UserUsageCalculator
{
    static readonly string UserTableName = TableName.For<User>();
    static readonly string EventTableName = TableName.For<Event>();

    /// <summary>
    /// Counts active users that match no ignored name or email domain, then adds 1 for newUserToAdd
    /// unless ShouldIgnoreNewUser reports it would be ignored.
    /// </summary>
    internal static int GetUsage(
        IRawSqlQueryExecutor queryExecutor,
        string[]? userNamesToIgnore = null,
        string[]? emailDomainsToIgnore = null,
        User newUserToAdd = null)
    {
        userNamesToIgnore ??= Array.Empty<string>();
        emailDomainsToIgnore ??= Array.Empty<string>();
        var parameters = new Dictionary<string, object>();
        // Union also drops duplicate condition strings; the helpers have already run by this
        // point, so parameters is filled before the query is sent.
        var conditions = new[] { IgnoreDisabledUsers() }
                         .Union(IgnoreUsersWithEmailsInSpecialDomains(emailDomainsToIgnore, parameters))
                         .Union(IgnoreUserWithSpecialNames(userNamesToIgnore, parameters));

        var countSql = $"SELECT COUNT(*) FROM [dbo].[{UserTableName}] WHERE {string.Join(" AND ", conditions)}";
        var newUserCount = ShouldIgnoreNewUser(newUserToAdd, userNamesToIgnore, emailDomainsToIgnore) ? 0 : 1;
        return queryExecutor.ExecuteScalar<int>(countSql, parameters) + newUserCount;
    }

    internal static int GetActiveUserCount(
        IRawSqlQueryExecutor queryExecutor,
        DateTimeOffset from,
        string[]? userNamesToIgnore = null,
        string[]? emailDomainsToIgnore = null)
    {
        userNamesToIgnore ??= Array.Empty<string>();
        emailDomainsToIgnore ??= Array.Empty<string>();

        var parameters = new Dictionary<string, object>();
        // The system user is always excluded, and the date is written as an ISO 8601 literal using
        // the o format; only events after it count.
        var conditions = new List<string> { $"({nameof(Event.UserId)} <> '{User.SystemUser.Id}')", $"({nameof(Event.Occurred)} > '{from:o}')" };
        conditions = conditions.Union(IgnoreUsersWithEmailsInSpecialDomains(emailDomainsToIgnore, parameters))
                               .Union(IgnoreUserWithSpecialNames(userNamesToIgnore, parameters))
                               .ToList();

        // The left outer join keeps events whose user row is missing; their user columns are NULL,
        // and the IS NULL branches keep those events counted.
        var countSql = $"SELECT COUNT(DISTINCT UserId) FROM [dbo].[{EventTableName}] " +
                       $"LEFT OUTER JOIN [dbo].[{UserTableName}]" +
                       $"ON [{UserTableName}].[{nameof(User.Id)}] = [{nameof(Event.UserId)}]" +
                       $"WHERE {string.Join(" AND ", conditions)}";
        return queryExecutor.ExecuteScalar<int>(countSql, parameters, commandTimeout: TimeSpan.FromMinutes(3));
    }

    static string IgnoreDisabledUsers()
    {
        return $"[{nameof(User.IsActive)}] != 0";
    }

    static IEnumerable<string> IgnoreUsersWithEmailsInSpecialDomains(string[] emailDomainsToIgnore, Dictionary<string, object> parameters)
    {
        // Each domain becomes a NOT LIKE pattern with a leading wildcard and @, so example.com
        // gives %@example.com, and users with no email are kept. ToList runs the projection now,
        // so each parameter is added once, before the query.
        return emailDomainsToIgnore
               .Select((domain, index) =>
               {
                   var parameterName = $"emailDomain{index}";
                   parameters.Add(parameterName, $"%@{domain}");
                   return $"([{nameof(User.EmailAddress)}] IS NULL OR [{nameof(User.EmailAddress)}] NOT LIKE @{parameterName})";
               })
               .ToList();
    }

    static IEnumerable<string> IgnoreUserWithSpecialNames(string[] userNamesToIgnore, Dictionary<string, object> parameters)
    {
        return userNamesToIgnore
               .Select((username, index) =>
               {
                   var parameterName = $"userName{index}";
                   parameters.Add(parameterName, username);
                   // The column is qualified with the user table name so it stays unambiguous in
                   // the joined event query.
                   return $"([{UserTableName}].[{nameof(User.Username)}] IS NULL OR [{UserTableName}].[{nameof(User.Username)}] != @{parameterName})";
               })
               .ToList();
    }

    static bool ShouldIgnoreNewUser(User? newUserToAdd, string[] userNamesToIgnore, string[] emailDomainsToIgnore)
    {
        // The new user is not counted when it is absent or inactive, when it is named in the
        // ignore list (compared case-insensitively), or when its email ends with an ignored
        // domain.
        return newUserToAdd == null ||
               userNamesToIgnore.Contains(newUserToAdd.Username, StringComparer.OrdinalIgnoreCase) ||
               emailDomainsToIgnore.Any(domain => (newUserToAdd.EmailAddress ?? string.Empty).EndsWith(domain, StringComparison.OrdinalIgnoreCase)) ||
               !newUserToAdd.IsActive;
    }
}
