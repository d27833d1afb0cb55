using System.Linq.Expressions;

namespace Octopus.Core.Features.RelatedDocuments;

/// <summary>
/// Leaves out of a query the rows whose selected value (taken as text) matches a string predicate,
/// for example ids ending in "-DEFAULT". The predicate is composed into the query's own filter, so
/// the store evaluates it like any other Where.
/// </summary>
public static class QueryableMatchingExtensionMethods
{
    public static IQueryable<T> WhereNotMatching<T, TValue>(
        this IQueryable<T> query,
        Expression<Func<T, TValue>> selector,
        Expression<Func<string, bool>> pattern)
    {
        var parameter = selector.Parameters[0];

        // A value that is not text already is read through its ToString, as the callers' own
        // id comparisons do.
        Expression text = selector.Body.Type == typeof(string)
            ? selector.Body
            : Expression.Call(selector.Body, selector.Body.Type.GetMethod(nameof(ToString), Type.EmptyTypes)!);

        var matches = new ReplaceParameter(pattern.Parameters[0], text).Visit(pattern.Body);
        var predicate = Expression.Lambda<Func<T, bool>>(Expression.Not(matches), parameter);
        return query.Where(predicate);
    }

    sealed class ReplaceParameter(ParameterExpression from, Expression to) : ExpressionVisitor
    {
        protected override Expression VisitParameter(ParameterExpression node) => node == from ? to : base.VisitParameter(node);
    }
}
