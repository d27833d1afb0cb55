/*
 * Visits a list of expressions and returns the same list instance when no element changed, so
 * callers can detect no change by reference, as WindowFunctionOrderingsExpression.VisitChildren
 * does.
 */
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Octopus.Core.Persistence.Database.Functions.Relational
{
    /// <summary>
    /// Part of the implementation of EFCore backported to the required version 6.
    /// </summary>
    public static class RelationalExpressionVisitorExtensions
    {
        public static IReadOnlyList<T> VisitExpressions<T>(this ExpressionVisitor visitor, IReadOnlyList<T> expressions)
            where T : Expression
        {
            T[]? newExpressions = null;
            for (var i = 0; i < expressions.Count; i++)
            {
                var expression = expressions[i];
                var newExpression = (T)visitor.Visit(expression);
                // The copy is made at the first changed element: for [a, b, c] where only b
                // changes, the array is created at i = 1, a is copied in, then b' and c are
                // written.
                if (newExpression != expression && newExpressions == null)
                {
                    newExpressions = new T[expressions.Count];
                    for (var j = 0; j < i; j++)
                    {
                        newExpressions[j] = expressions[j];
                    }
                }

                if (newExpressions != null)
                {
                    newExpressions[i] = newExpression;
                }
            }

            return newExpressions ?? expressions;
        }
    }
}
