/*
 * Joins two predicate expression trees into one with OR or AND, so restriction filters can be
 * merged and still be compiled or handed to a query provider. Null inputs count as absent: two
 * nulls give null, and one null gives the other input unchanged. When both exist, each body is
 * rewritten to use one shared new parameter before the bodies are joined under a new lambda.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;

namespace Octopus.Core.Security.Restrictions
{
    public static class RestrictionExpressionExtensionMethods
    {
        /// <summary>
        /// These attributes tell nullable analysis that the result is non-null whenever either
        /// input is, which matches the early returns below.
        /// </summary>
        [return: NotNullIfNotNull(nameof(left))]
        [return: NotNullIfNotNull(nameof(right))]
        public static Expression<Func<T, bool>>? CombineWithOr<T>(this Expression<Func<T, bool>>? left, Expression<Func<T, bool>>? right)
        {
            if (left == null && right == null)
            {
                return null;
            }
            if (left == null)
            {
                return right;
            }
            if (right == null)
            {
                return left;
            }
            // Without rebinding, the right body would still refer to its own parameter, which the
            // new lambda does not declare, and compiling it throws. For example, x => x.A and y =>
            // y.B become x => x.A || x.B.
            var (leftBody, rightBody, parameterExpression) = RebindParameters(left, right);

            // OrElse short-circuits, so the right predicate is evaluated only when the left one is
            // false; AndAlso below likewise skips the right when the left is false.
            return Expression.Lambda<Func<T, bool>>(Expression.OrElse(leftBody, rightBody), parameterExpression);
        }

        [return: NotNullIfNotNull(nameof(left))]
        [return: NotNullIfNotNull(nameof(right))]
        public static Expression<Func<T, bool>>? CombineWithAnd<T>(this Expression<Func<T, bool>>? left, Expression<Func<T, bool>>? right)
        {
            if (left == null && right == null)
            {
                return null;
            }
            if (left == null)
            {
                return right;
            }
            if (right == null)
            {
                return left;
            }
            
            var (leftBody, rightBody, parameterExpression) = RebindParameters(left, right);

            return Expression.Lambda<Func<T, bool>>(Expression.AndAlso(leftBody, rightBody), parameterExpression);
        }

        private static (Expression leftBody, Expression rightBody, ParameterExpression parameterExpression) RebindParameters<T>(Expression<Func<T, bool>> left, Expression<Func<T, bool>> right)
        {
            var parameterExpressionName = left.Parameters[0].Name!;
            // The name is copied from the left lambda, but binding uses object identity, not
            // names.
            var parameterExpression = Expression.Parameter(typeof(T), parameterExpressionName);

            var leftBody = RebindParameter(left.Body, left.Parameters[0], parameterExpression);
            var rightBody = RebindParameter(right.Body, right.Parameters[0], parameterExpression);
            return (leftBody, rightBody, parameterExpression);
        }

        private static Expression RebindParameter(Expression expression, ParameterExpression oldParameter, ParameterExpression newParameter)
        {
            var visitor = new ParameterReplacer(oldParameter, newParameter);
            return visitor.Visit(expression);
        }

        private class ParameterReplacer(ParameterExpression oldParameter, ParameterExpression newParameter) : ExpressionVisitor
        {
            protected override Expression VisitParameter(ParameterExpression node)
            {
                // Parameters are matched by reference, so any other parameter, such as one from a
                // nested lambda, is left as it is.
                return node == oldParameter ? newParameter : base.VisitParameter(node);
            }
        }
    }
}
