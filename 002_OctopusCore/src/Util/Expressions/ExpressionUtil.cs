using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Octopus.Core.Util.Expressions
{
    /// <summary>
    /// Helpers that build expression trees meant to be translated into queries.
    /// </summary>
    public static class ExpressionUtil
    {
        public static Expression<Func<T, bool>> CombineAndPredicates<T>(params Expression<Func<T, bool>>[] expressions)
            => CombinePredicates(Expression.AndAlso, expressions);

        public static Expression<Func<T, bool>> CombineOrPredicates<T>(params Expression<Func<T, bool>>[] expressions)
            => CombinePredicates(Expression.OrElse, expressions);

        /// <summary>
        /// Each predicate has its own parameter, so all parameters are rewritten to one shared
        /// parameter, otherwise the combined lambda would hold unbound parameters.
        /// </summary>
        private static Expression<Func<T, bool>> CombinePredicates<T>(Func<Expression, Expression, BinaryExpression> @operator, params Expression<Func<T, bool>>[] expressions)
        {
            var param = Expression.Parameter(typeof(T));
            var memberAccessModifier = new ParameterModifier(param);

            // An empty list is rejected rather than giving a true or false default.
            if (expressions.Length == 0)
                throw new ArgumentException("No expressions", nameof(expressions));

            Expression body;
            if (expressions.Length == 1)
            {
                body = memberAccessModifier.Visit(expressions[0].Body);
            }
            else
            {
                body = memberAccessModifier.Visit(expressions[0].Body);
                // Folds left, so predicates a, b, c become (a op b) op c.
                body = expressions.Skip(1).Select(e => memberAccessModifier.Visit(e.Body)).Aggregate(body, @operator);
            }

            return Expression.Lambda<Func<T, bool>>(body, param);
        }

        /// <summary>
        /// Represents a "x.FieldName.Contains(constant)" operation that should be parameterized.
        /// That is, we don't want it to fold as a constant in the query plan cache. This method defines
        /// a function that takes in the TargetType and returns TItem, but which evaluates into a
        /// ConstantExpression with the computed value. This allows storing a set of values as a parameter,
        /// rather than having a copy of each value in the query cache.
        /// </summary>
        public static Expression<Func<TTarget, bool>> ParameterisedContains<TTarget, TItem>(TItem[] items,
            Expression<Func<TTarget, TItem>> targetAccessor)
        {
            // Capture 'items' into a closure parameter
            var itemsCaptured = Expression.Constant(new Captured<TItem[]>(items));
            // Reading items through a captured object's property, instead of embedding each value,
            // keeps the values out of the expression as literal constants.
            var itemsProperty = typeof(Captured<TItem[]>).GetProperty("Value");
            var itemsValue = Expression.Property(itemsCaptured, itemsProperty!);

            // Array Initialise expression for the constants
            var constantItemsExpression = Expression.NewArrayInit(typeof(TItem),
                items.Select((_, index) => Expression.ArrayIndex(itemsValue, Expression.Constant(index))));

            // Parameter for our lambda
            var parameterExpression = Expression.Parameter(typeof(TTarget), "x");

            // Collection.Contains(x.TargetExpression)
            var expressionFn = new ReplaceParameterExpressionVisitor(targetAccessor.Parameters.Single(), parameterExpression).Visit(targetAccessor
                .Body);
            var funcBody = Expression.Call(
                EnumerableContainsMethodInfo.MakeGenericMethod(typeof(TItem)),
                constantItemsExpression,
                expressionFn
            );

            // Generate our lambda
            return Expression.Lambda<Func<TTarget, bool>>(funcBody, parameterExpression);
        }

        public static Expression<Func<TTarget, bool>> ParameterisedContains<TTarget, TItem>(IReadOnlyList<TItem> items,
            Expression<Func<TTarget, TItem>> targetAccessor)
        {
            // Arrays are used as they are; other lists are copied into a new array.
            return ParameterisedContains(items as TItem[] ?? items.ToArray(), targetAccessor);
        }

        /// <summary>
        /// Picks the two-argument Enumerable.Contains overload; Single throws at type
        /// initialisation if that ever matches none or several.
        /// </summary>
        static readonly MethodInfo EnumerableContainsMethodInfo = typeof(Enumerable)
            .GetMethods(BindingFlags.Static | BindingFlags.Public)
            .Single(m => m.Name == nameof(Enumerable.Contains) &&
                         m.GetParameters().Length == 2);

        record Captured<T>(T Value);

        class ReplaceParameterExpressionVisitor : ExpressionVisitor
        {
            readonly ParameterExpression originalParameter;
            readonly ParameterExpression newParameter;

            public ReplaceParameterExpressionVisitor(ParameterExpression originalParameter, ParameterExpression newParameter)
            {
                this.originalParameter = originalParameter;
                this.newParameter = newParameter;
            }

            public override Expression? Visit(Expression? node)
            {
                // Compares by reference, so only that exact parameter object is replaced.
                if (node == originalParameter)
                    return newParameter;

                return base.Visit(node);
            }
        }
    }

    class ParameterModifier : ExpressionVisitor
    {
        readonly Expression replacement;
        readonly HashSet<ParameterExpression> innerParameters = new HashSet<ParameterExpression>();

        public ParameterModifier(Expression replacement)
        {
            this.replacement = replacement;
        }

        /// <summary>
        /// Every parameter in the tree is replaced, except those bound by inner lambdas, which assumes
        /// each predicate has just one parameter.
        /// </summary>
        protected override Expression VisitParameter(ParameterExpression node) => innerParameters.Contains(node) ? node : replacement;

        protected override Expression VisitLambda<TDelegate>(Expression<TDelegate> node)
        {
            var added = node.Parameters.Where(p => innerParameters.Add(p)).ToList();
            try
            {
                return base.VisitLambda(node);
            }
            finally
            {
                foreach (var p in added)
                    innerParameters.Remove(p);
            }
        }
    }
}
