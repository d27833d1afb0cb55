/*
 * Extension methods over IQueryable<T> that run a query asynchronously through EF Core when its
 * provider is an IAsyncQueryProvider, and otherwise fall back to the matching synchronous LINQ
 * operator. This lets the same calling code work against database queries and plain in-memory
 * queryables. IsEntityFrameworkQueryable is the switch that these dual-path methods consult.
 * Alongside them are paging helpers that return a page together with the total match count, a
 * conditional chaining helper, a left join that folds its result selector into a single
 * projection, and split-query selection driven by an attribute on the entity type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Octopus.Core.Persistence.Database;

namespace Octopus.Core.Extensions;

public static class QueryableExtensionMethods
{
    /// <summary>
    /// The count runs over the whole query before Skip and Take, so filteredCount is the total
    /// number of matches, not the page size. For example, with 45 matching rows, skip 40 and take
    /// 10 give 5 items and a filteredCount of 45. The count and the page are two separate
    /// executions of the query.
    /// </summary>
    public static (List<T> data, int filteredCount) ToListWithCount<T>(this IQueryable<T> query, int skip, int take)
    {
        var filteredCount = query.Count();
        var data = query.Skip(skip).Take(take).ToList();

        return (data, filteredCount);
    }
    
    /// <summary>
    /// The CountAsync and ToListAsync calls bind to this class's own overloads, because the
    /// enclosing namespace is searched before the using directives. A non-EF queryable therefore
    /// falls back to a synchronous count and list.
    /// </summary>
    public static async Task<(List<T> data, int filteredCount)> ToListWithCountAsync<T>(this IQueryable<T> query, int skip, int take, CancellationToken cancellationToken)
    {
        var count = await query.CountAsync(cancellationToken);
        var data = await query.Skip(skip).Take(take).ToListAsync(cancellationToken);

        return (data, count);
    }

    public static async Task<bool> AnyAsync<T>(this IQueryable<T> query, CancellationToken cancellationToken)
    {
        // On the fallback path the synchronous result is wrapped in an already completed task, and
        // the cancellation token is not consulted.
        return query.IsEntityFrameworkQueryable() ? await EntityFrameworkQueryableExtensions.AnyAsync(query, cancellationToken) : query.Any();
    }

    public static async Task<bool> AnyAsync<T>(this IQueryable<T> query, Expression<Func<T, bool>> predicate, CancellationToken cancellationToken)
    {
        return query.IsEntityFrameworkQueryable() ? await EntityFrameworkQueryableExtensions.AnyAsync(query, predicate, cancellationToken) : query.Any(predicate);
    }

    /// <summary>
    /// Applies <paramref name="apply"/> to the query only when <paramref name="condition"/> holds,
    /// so an optional filter can stay in one chain.
    /// </summary>
    public static IQueryable<T> If<T>(this IQueryable<T> query, bool condition, Func<IQueryable<T>, IQueryable<T>> apply)
    {
        return condition ? apply(query) : query;
    }

    public static async Task<int> CountAsync<T>(this IQueryable<T> query, CancellationToken cancellationToken)
    {
        return query.IsEntityFrameworkQueryable() ? await EntityFrameworkQueryableExtensions.CountAsync(query, cancellationToken) : query.Count();
    }

    public static async Task<T?> FirstOrDefaultAsync<T>(this IQueryable<T> query, CancellationToken cancellationToken)
    {
        return query.IsEntityFrameworkQueryable() ? await EntityFrameworkQueryableExtensions.FirstOrDefaultAsync(query, cancellationToken) : query.FirstOrDefault();
    }

    public static async Task<T> FirstAsync<T>(this IQueryable<T> query, CancellationToken cancellationToken)
    {
        return query.IsEntityFrameworkQueryable() ? await EntityFrameworkQueryableExtensions.FirstAsync(query, cancellationToken) : query.First();
    }
    
    public static async Task<T> FirstAsync<T>(this IQueryable<T> query, Expression<Func<T, bool>> predicate, CancellationToken cancellationToken)
    {
        return query.IsEntityFrameworkQueryable() ? await EntityFrameworkQueryableExtensions.FirstAsync(query, predicate, cancellationToken) : query.First(predicate);
    }
    
    public static async Task<T?> FirstOrDefaultAsync<T>(this IQueryable<T> query, Expression<Func<T, bool>> predicate, CancellationToken cancellationToken)
    {
        // The fallback compiles the predicate into a delegate, so it binds to
        // Enumerable.FirstOrDefault and tests rows in memory as they are enumerated. The
        // expression is not handed to the query provider on this path.
        return query.IsEntityFrameworkQueryable() ? await EntityFrameworkQueryableExtensions.FirstOrDefaultAsync(query, predicate, cancellationToken) : query.FirstOrDefault(predicate.Compile());
    }

    public static async Task<T> SingleAsync<T>(this IQueryable<T> query, CancellationToken cancellationToken)
    {
        // Both branches throw when the sequence has no element or has more than one.
        return query.IsEntityFrameworkQueryable() ? await EntityFrameworkQueryableExtensions.SingleAsync(query, cancellationToken) : query.Single();
    }
    
    public static async Task<T> SingleAsync<T>(this IQueryable<T> query, Expression<Func<T, bool>> predicate, CancellationToken cancellationToken)
    {
        return query.IsEntityFrameworkQueryable() ? await EntityFrameworkQueryableExtensions.SingleAsync(query, predicate, cancellationToken) : query.Single(predicate.Compile());
    }
    
    public static async Task<T?> SingleOrDefaultAsync<T>(this IQueryable<T> query, CancellationToken cancellationToken)
    {
        return query.IsEntityFrameworkQueryable() ? await EntityFrameworkQueryableExtensions.SingleOrDefaultAsync(query, cancellationToken) : query.SingleOrDefault();
    }

    public static async Task<T?> SingleOrDefaultAsync<T>(this IQueryable<T> query, Expression<Func<T, bool>> predicate, CancellationToken cancellationToken)
    {
        return query.IsEntityFrameworkQueryable() ? await EntityFrameworkQueryableExtensions.SingleOrDefaultAsync(query, predicate, cancellationToken) : query.SingleOrDefault(predicate.Compile());
    }
    
    // EF Core requires a distinct JOIN step for each property in the target object that we want to use
    // See https://github.com/dotnet/efcore/issues/29147
    // This solution avoids that by performing a double join, and chaining the results at the end of the join
    // This results in the DB server only needing to perform one JOIN
    // A similar solution in LinqToDb might be to use a subquery or a LEFT LATERAL
    public static IQueryable<TOut> LeftJoin<TLeft, TRight, TKey, TOut>(
        this IQueryable<TLeft> query,
        IQueryable<TRight> queryToJoin,
        Expression<Func<TLeft, TKey>> queryKeySelector,
        Expression<Func<TRight, TKey>> joinKeySelector,
        Expression<Func<TLeft, TRight, TOut>> resultSelector)
    {

        // GroupJoin pairs each left row with its collection of matches. DefaultIfEmpty then keeps
        // left rows that have no match by pairing them with a default right value. Finally, one
        // Select applies the rewritten selector. For example, left rows A (key 1) and B (key 2)
        // joined to right row R (key 1) yield (A, R) and (B, null).
        var outerResultSelectorLambda = ChainJoinResultToSelector(resultSelector);
        return query
            .GroupJoin(queryToJoin, queryKeySelector, joinKeySelector, (left, join) => new { Left = left, Join = join })
            .SelectMany(x => x.Join.DefaultIfEmpty(), (group, join) => new JoinResult<TLeft, TRight> { Left = group.Left, Join = join })
            .Select(outerResultSelectorLambda);
    }

    /// <summary>
    /// Rewrites (l, r) =&gt; body into a lambda over one JoinResult parameter by replacing every
    /// use of l with join.Left and every use of r with join.Join. For example, (l, r) =&gt; new {
    /// l.Id, r.Name } becomes join =&gt; new { join.Left.Id, join.Join.Name }. The two arrays are
    /// paired by index, so their order must match the selector's parameter order.
    /// </summary>
    static Expression<Func<JoinResult<TLeft, TRight>, TOut>> ChainJoinResultToSelector<TLeft, TRight, TOut>(Expression<Func<TLeft, TRight, TOut>> resultSelector)
    {
        var joinResult = Expression.Parameter(typeof(JoinResult<TLeft, TRight>), "join");
        var parameterReplacer = new ReplacingExpressionVisitor([resultSelector.Parameters[0], resultSelector.Parameters[1]],
            [Expression.Property(joinResult, nameof(JoinResult<TLeft, TRight>.Left)), Expression.Property(joinResult, nameof(JoinResult<TLeft, TRight>.Join))]);
        var newBody = parameterReplacer.Visit(resultSelector.Body);

        return Expression.Lambda<Func<JoinResult<TLeft, TRight>, TOut>>(newBody, joinResult);
    }
    
    /// <summary>
    /// Forwards to EF Core's AsNoTracking, so entities loaded through the query are not tracked by
    /// the context.
    /// </summary>
    public static IQueryable<T> AsNoTracking<T>(this IQueryable<T> query) where T : class
    {
        return EntityFrameworkQueryableExtensions.AsNoTracking(query);
    }

    public static async Task<List<T>> ToListAsync<T>(this IQueryable<T> query, CancellationToken cancellationToken)
    {
        return query.IsEntityFrameworkQueryable() ? await EntityFrameworkQueryableExtensions.ToListAsync(query, cancellationToken) : query.ToList();
    }

    public static async Task<T[]> ToArrayAsync<T>(this IQueryable<T> query, CancellationToken cancellationToken)
    {
        return query.IsEntityFrameworkQueryable() ? await EntityFrameworkQueryableExtensions.ToArrayAsync(query, cancellationToken) : query.ToArray();
    }

    public static async Task<Dictionary<TKey, T>> ToDictionaryAsync<TKey, T>(this IQueryable<T> query, Func<T, TKey> keySelector, CancellationToken cancellationToken)
        where TKey : notnull
    {
        // Both branches throw when two rows produce the same key, so keySelector must be unique
        // across the results.
        return query.IsEntityFrameworkQueryable() ? await EntityFrameworkQueryableExtensions.ToDictionaryAsync(query, keySelector, cancellationToken) : query.ToDictionary(keySelector);
    }

    public static async Task<Dictionary<TKey, TElement>> ToDictionaryAsync<T, TKey, TElement>(this IQueryable<T> query, Func<T, TKey> keySelector, Func<T, TElement> elementSelector, CancellationToken cancellationToken)
        where TKey : notnull
    {
        return query.IsEntityFrameworkQueryable()
            ? await EntityFrameworkQueryableExtensions.ToDictionaryAsync(query, keySelector, elementSelector, cancellationToken)
            : query.ToDictionary(keySelector, elementSelector);
    }

    public static async Task<Dictionary<TKey, T>> ToDictionaryAsync<TKey, T>(this IQueryable<T> query, Func<T, TKey> keySelector, IEqualityComparer<TKey>? comparer, CancellationToken cancellationToken)
        where TKey : notnull
    {
        // A null comparer means the key type's default equality is used.
        return query.IsEntityFrameworkQueryable() ? await EntityFrameworkQueryableExtensions.ToDictionaryAsync(query, keySelector, comparer, cancellationToken) : query.ToDictionary(keySelector, comparer);
    }

    public static async Task<ILookup<TKey, T>> ToLookupAsync<TKey, T>(this IQueryable<T> query, Func<T, TKey> keySelector, CancellationToken cancellationToken)
    where TKey : notnull
    {
        // On the EF path, rows are streamed asynchronously and grouped as they arrive. Unlike the
        // dictionary methods, a lookup accepts repeated keys and collects every row under its key.
        return query.IsEntityFrameworkQueryable() ? await EntityFrameworkQueryableExtensions.AsAsyncEnumerable(query).ToLookupAsync(keySelector, null, cancellationToken) : query.ToLookup(keySelector);
    }

    public static async Task<HashSet<T>> ToHashSetAsync<T>(this IQueryable<T> query, IEqualityComparer<T>? comparer, CancellationToken cancellationToken)
    {
        // A null comparer gives default equality for T, and duplicate rows collapse into one
        // entry.
        return query.IsEntityFrameworkQueryable() ? await EntityFrameworkQueryableExtensions.AsAsyncEnumerable(query).ToHashSetAsync(comparer, cancellationToken) : query.ToHashSet(comparer);
    }

    public static async IAsyncEnumerable<T> AsAsyncEnumerable<T>(this IQueryable<T> queryable, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Unlike the other helpers, this has no synchronous fallback. An in-memory queryable such
        // as one made with AsQueryable does not implement IAsyncEnumerable<T>, so it throws here.
        if (queryable is not IAsyncEnumerable<T> asyncEnumerable)
        {
            throw new NotSupportedException("Queryable is not awaitable");
        }

#pragma warning disable CA2007
        await using var enumerator = asyncEnumerable.GetAsyncEnumerator(cancellationToken);
#pragma warning restore CA2007

        while (await enumerator.MoveNextAsync())
        {
            yield return enumerator.Current;
        }
    }

    /// <summary>
    /// Split retrieval of any joined tables for advanced cases with very high traversal depth not found in this repository
    /// https://learn.microsoft.com/en-us/ef/core/querying/single-split-queries#single-queries-vs-split-queries 
    /// </summary>
    public static IQueryable<T> UseQuerySplittingBehaviorForAggregate<T>(this IQueryable<T> source) where T : class
    {
        // Only the SplitQueryAttribute on T is checked, so the choice is made per entity type
        // rather than per call.
        var shouldUseSplitQuery = typeof(T).GetCustomAttribute<SplitQueryAttribute>() != null;

        // Both branches set the mode explicitly, so the result overrides any default
        // query-splitting behavior configured on the context.
        return shouldUseSplitQuery ? source.AsSplitQuery() : source.AsSingleQuery();
    }

    public static IQueryable<T> AsSplitQuery<T>(this IQueryable<T> source) where T : class {
        return RelationalQueryableExtensions.AsSplitQuery(source);
    }

    public static string Debug<T>(this IQueryable<T> source) 
    {
        // Returns the SQL that EF would generate for the query. Any other provider gets a fixed
        // message instead of an exception.
        return source.IsEntityFrameworkQueryable() ? source.ToQueryString() : "Unsupported query provider type";
    }
    
    public static bool IsEntityFrameworkQueryable(this IQueryable queryable)
    {
        // Any provider implementing EF Core's IAsyncQueryProvider counts as EF, while
        // LINQ-to-objects queryables do not. This test decides which branch each dual-path method
        // takes.
        return queryable.Provider is IAsyncQueryProvider;
    }
    
    /// <summary>
    /// This is a named type rather than an anonymous one so that ChainJoinResultToSelector can
    /// build property accesses to Left and Join by name. Join is null for left rows with no match.
    /// </summary>
    class JoinResult<TLeft, TRight>
    {
        public TLeft? Left { get; init; }
        public TRight? Join { get; init; }
    }
}
