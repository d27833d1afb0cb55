using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore.Query;

namespace Octopus.Core.Persistence.Database.Functions.Relational.Queryable;

/// <summary>
/// Queryable markers that RelationalQueryableMethodTranslatingExpressionVisitor turns into SQL: a
/// subquery pushdown, table hints and query hints. Each adds a call to itself on top of the query
/// expression, carrying the hints as an extension node; a query that is not run by the database
/// provider is returned unchanged.
/// </summary>
public static class RelationalQueryableExtensionMethods
{
    static readonly MethodInfo AsSubQueryMethod = GetMethod(nameof(AsSubQuery), typeof(IQueryable<>));
    static readonly MethodInfo WithTableHintsMethod = GetMethod(nameof(WithTableHints), typeof(IReadOnlyList<TableHint>));
    static readonly MethodInfo WithQueryHintsMethod = GetMethod(nameof(WithQueryHints), typeof(IReadOnlyList<QueryHint>));

    public static IQueryable<T> AsSubQuery<T>(this IQueryable<T> source)
        => source.Provider is IAsyncQueryProvider
            ? source.Provider.CreateQuery<T>(Expression.Call(null, AsSubQueryMethod.MakeGenericMethod(typeof(T)), source.Expression))
            : source;

    public static IQueryable<T> WithTableHints<T>(this IQueryable<T> source, params TableHint[] tableHints)
        => source.WithTableHints((IReadOnlyList<TableHint>)tableHints);

    public static IQueryable<T> WithTableHints<T>(this IQueryable<T> source, IReadOnlyList<TableHint> tableHints)
        => source.Provider is IAsyncQueryProvider
            ? source.Provider.CreateQuery<T>(Expression.Call(null, WithTableHintsMethod.MakeGenericMethod(typeof(T)), source.Expression, new TableHintsExpression(tableHints)))
            : source;

    /// <summary>
    /// Rewrites the query's SpaceId comparisons (ConstantizeSpaceFilterExpressionVisitor) so the
    /// space values go into the SQL as literals.
    /// </summary>
    public static IQueryable<T> WithConstantizedSpaceFilter<T>(this IQueryable<T> source)
        => source.Provider.CreateQuery<T>(new ConstantizeSpaceFilterExpressionVisitor().Visit(source.Expression));

    public static IQueryable<T> WithQueryHints<T>(this IQueryable<T> source, params QueryHint[] queryHints)
        => source.WithQueryHints((IReadOnlyList<QueryHint>)queryHints);

    public static IQueryable<T> WithQueryHints<T>(this IQueryable<T> source, IReadOnlyList<QueryHint> queryHints)
        => source.Provider is IAsyncQueryProvider
            ? source.Provider.CreateQuery<T>(Expression.Call(null, WithQueryHintsMethod.MakeGenericMethod(typeof(T)), source.Expression, new QueryHintsExpression(queryHints)))
            : source;

    static MethodInfo GetMethod(string name, Type lastParameterType)
        => typeof(RelationalQueryableExtensionMethods)
            .GetMethods(BindingFlags.Public | BindingFlags.Static)
            .Single(m => m.Name == name && m.GetParameters() is var parameters
                && (lastParameterType.IsGenericTypeDefinition
                    ? parameters.Length == 1
                    : parameters.Length == 2 && parameters[1].ParameterType == lastParameterType));
}
