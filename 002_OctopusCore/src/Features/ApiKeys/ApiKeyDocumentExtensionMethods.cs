/*
 * Adds optional filters to an API key query. Each filter returns the query unchanged when its
 * argument is unset, so callers can chain all of them and only the supplied criteria narrow the
 * results. The filters stack as AND conditions on any type derived from ApiKey.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Octopus.Core.Model.Users;
using CalvaDor.MessageContracts.Features.Users;
using Octopus.Time;

namespace Octopus.Core.Features.ApiKeys;

public static class ApiKeyDocumentExtensionMethods
{
    public static IQueryable<T> FilterByPartialPurpose<T>(this IQueryable<T> query, string partialPurpose)
        where T : ApiKey
    {
        if (!string.IsNullOrWhiteSpace(partialPurpose))
        {
            query = query.Where(x => x.Purpose.Contains(partialPurpose));
        }

        return query;
    }

    public static IQueryable<T> FilterByNeverExpire<T>(this IQueryable<T> query, bool? neverExpire)
        where T : ApiKey
    {
        if (neverExpire is true)
        {
            query = query.Where(x => x.Expires == null);
        }

        return query;
    }

    public static IQueryable<T> FilterByHasExpired<T>(this IQueryable<T> query, bool? hasExpired, IClock clock)
        where T : ApiKey
    {
        if (hasExpired is true)
        {
            // Only an explicit true filters; false and null both leave the query as it was rather
            // than limiting it to unexpired keys. Under C# lifted comparison, a key whose Expires
            // is null does not match.
            query = query.Where(x => x.Expires <= clock.GetUtcTime());
        }

        return query;
    }

    public static IQueryable<T> FilterByWillExpireInDays<T>(this IQueryable<T> query, double? willExpireInDays,
        IClock clock) where T : ApiKey
    {
        if (willExpireInDays is > 0)
        {
            // Now is read once, so both bounds use the same instant. With 7, keys match when they
            // expire after now and no later than now plus 7 days; 0.5 gives a 12-hour window.
            // Zero, negative and null skip the filter.
            var now = clock.GetUtcTime();

            query = query.Where(
                x => x.Expires > now &&
                     x.Expires <= now.AddDays(willExpireInDays.Value));
        }

        return query;
    }

    public static IQueryable<T> FilterByUserId<T>(this IQueryable<T> query, UserId userId)
        where T : ApiKey
    {
        if (userId != null && !string.IsNullOrWhiteSpace(userId.Value))
        {
            query = query.Where(x => x.UserId == userId);
        }

        return query;
    }
}
