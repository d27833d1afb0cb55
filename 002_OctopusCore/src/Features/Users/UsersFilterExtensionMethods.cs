/*
 * Adds optional filters to user queries: a substring match over several user fields, and a
 * restriction to service accounts.
 */
using System.Linq;
using Octopus.Core.Model.Users;

namespace Octopus.Core.Features.Users;

public static class UsersFilterExtensionMethods
{
    /// <summary>
    /// A null or empty filter returns the query unchanged. Otherwise a user matches when the
    /// username, email, identification token text or display name contains the text; a null email
    /// or display name is skipped.
    /// </summary>
    public static IQueryable<User> FilterByPartialMatch(
        this IQueryable<User> query,
        string partialFilter)
        => string.IsNullOrEmpty(partialFilter)
            ? query
            : query.Where(u =>
                u.Username.Contains(partialFilter) ||
                (u.EmailAddress != null && u.EmailAddress.Contains(partialFilter)) ||
                u.IdentificationToken.ToString().Contains(partialFilter) ||
                (u.DisplayName != null && u.DisplayName.Contains(partialFilter))
            );

    /// <summary>
    /// Only true applies a filter. Null and false both leave the query unfiltered, so false does
    /// not select non-service users.
    /// </summary>
    public static IQueryable<User> FilterByServiceAccount(
        this IQueryable<User> query,
        bool? isServiceAccount)
        => isServiceAccount is null or false
            ? query
            : query.Where(u => u.IsService);
}
