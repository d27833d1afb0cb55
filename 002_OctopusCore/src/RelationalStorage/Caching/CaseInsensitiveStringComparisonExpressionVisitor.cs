/*
 * Rewrites LINQ expression trees so string comparisons ignore case under the invariant culture.
 * String == and != become null-aware calls to string.Equals with InvariantCultureIgnoreCase, and
 * one-argument Contains, Equals, StartsWith, EndsWith and IndexOf calls switch to their
 * StringComparison overloads. Contains on an ICollection<string>, or the Enumerable or
 * MemoryExtensions Contains over strings, becomes Enumerable.Contains with
 * StringComparer.InvariantCultureIgnoreCase. The MethodInfo lookups run once in static
 * initialisers, and VisitBinary and VisitMethodCall match nodes against them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Octopus.Core.RelationalStorage.Caching
{
    class CaseInsensitiveStringComparisonExpressionVisitor : ExpressionVisitor
    {
        /// <summary>
        /// Used by the rewritten == and != to answer at once when both operands are the same
        /// reference, including both null, and to catch a null left operand before an instance call
        /// on it.
        /// </summary>
        static readonly MethodInfo ObjectReferenceEquals =
            typeof(object).GetMethod("ReferenceEquals",
                                     BindingFlags.Public | BindingFlags.Static, [typeof(object), typeof(object)])!;

        /// <summary>
        /// Each one-argument string method here is paired with its overload taking a
        /// StringComparison; VisitMethodCall matches the first and swaps in the second, appending
        /// InvariantCultureIgnoreCase.
        /// </summary>
        static readonly MethodInfo StringContainsString =
            typeof(string).GetMethod(
                "Contains",
                BindingFlags.Public | BindingFlags.Instance,
                [typeof(string)])!;

        static readonly MethodInfo StringContainsStringWithComparison =
            typeof(string).GetMethod(
                "Contains",
                BindingFlags.Public | BindingFlags.Instance,
                [typeof(string), typeof(StringComparison)])!;

        static readonly MethodInfo StringEqualsString =
            typeof(string).GetMethod(
                "Equals",
                BindingFlags.Public | BindingFlags.Instance,
                [typeof(string)])!;

        static readonly MethodInfo StringEqualsStringWithComparison =
            typeof(string).GetMethod(
                "Equals",
                BindingFlags.Public | BindingFlags.Instance,
                [typeof(string), typeof(StringComparison)])!;

        static readonly MethodInfo StringStartsWithString =
            typeof(string).GetMethod(
                "StartsWith",
                BindingFlags.Public | BindingFlags.Instance,
                [typeof(string)])!;

        static readonly MethodInfo StringStartsWithStringWithComparison =
            typeof(string).GetMethod(
                "StartsWith",
                BindingFlags.Public | BindingFlags.Instance,
                [typeof(string), typeof(StringComparison)])!;

        static readonly MethodInfo StringEndsWithString =
            typeof(string).GetMethod(
                "EndsWith",
                BindingFlags.Public | BindingFlags.Instance,
                [typeof(string)])!;

        static readonly MethodInfo StringEndsWithStringWithComparison =
            typeof(string).GetMethod(
                "EndsWith",
                BindingFlags.Public | BindingFlags.Instance,
                [typeof(string), typeof(StringComparison)])!;

        static readonly MethodInfo StringIndexOf =
            typeof(string).GetMethod(
                "IndexOf",
                BindingFlags.Public | BindingFlags.Instance,
                [typeof(string)])!;

        static readonly MethodInfo StringIndexOfWithComparison =
            typeof(string).GetMethod(
                "IndexOf",
                BindingFlags.Public | BindingFlags.Instance,
                [typeof(string), typeof(StringComparison)])!;

        /// <summary>
        /// Kept as signature text rather than a MethodInfo because a call on a concrete collection
        /// such as List&lt;string&gt; binds to that type's own Contains, whose MethodInfo differs
        /// from the interface's while its text matches.
        /// </summary>
        static readonly string CollectionContainsStringDescriptor =
            typeof(ICollection<string>).GetMethod("Contains",
                                                  BindingFlags.Public | BindingFlags.Instance, [typeof(string)])!
                                       .ToString();

        /// <summary>
        /// Closed over string, so Enumerable.Contains on sequences of other element types never
        /// matches and is left alone; the three-parameter form below takes an IEqualityComparer.
        /// </summary>
        static readonly MethodInfo EnumerableContainsStringExtension =
            typeof(Enumerable)
                .GetMethods(BindingFlags.Static | BindingFlags.Public)
                .Single(m => m.Name == "Contains" && m.GetParameters().Length == 2)
                .MakeGenericMethod(typeof(string));

        static readonly MethodInfo
            EnumerableContainsStringWithComparisonExtension = typeof(Enumerable)
                                                              .GetMethods(BindingFlags.Static | BindingFlags.Public)
                                                              .Single(m => m.Name == "Contains" &&
                                                                           m.GetParameters().Length == 3)
                                                              .MakeGenericMethod(typeof(string));

        /// <summary>
        /// Looked up with SingleOrDefault, so where no Contains(ReadOnlySpan&lt;T&gt;, T) exists
        /// the field stays null and that rewrite is skipped.
        /// </summary>
        static readonly MethodInfo? MemoryExtensionsContainsStringExtension =
            typeof(MemoryExtensions)
                .GetMethods(BindingFlags.Static | BindingFlags.Public)
                .SingleOrDefault(m => m.Name == "Contains" &&
                                      m.GetParameters().Length == 2 &&
                                      m.GetParameters()[0].ParameterType.IsGenericType &&
                                      m.GetParameters()[0].ParameterType.GetGenericTypeDefinition() ==
                                      typeof(ReadOnlySpan<>))?.MakeGenericMethod(typeof(string));

        /// <summary>
        /// Emitted as a property read rather than a constant, so the comparer is fetched when the
        /// rewritten expression runs.
        /// </summary>
        static readonly PropertyInfo StringComparerInvariantAccessor =
            typeof(StringComparer).GetProperty(nameof(StringComparer.InvariantCultureIgnoreCase),
                                               BindingFlags.Public |
                                               BindingFlags.Static)!;

        /// <summary>
        /// The private constructor leaves Instance as the only instance, shared by every caller
        /// since the visitor holds no state.
        /// </summary>
        CaseInsensitiveStringComparisonExpressionVisitor()
        {
        }

        public static CaseInsensitiveStringComparisonExpressionVisitor Instance { get; } = new();

        /// <summary>
        /// Replacement nodes are returned without visiting their operands, so a comparison nested
        /// inside an operand of a rewritten node stays case-sensitive.
        /// </summary>
        protected override Expression VisitBinary(BinaryExpression node)
        {
            // For a == b: the same reference, including both null, gives true; otherwise a null
            // left gives false; otherwise a.Equals(b, InvariantCultureIgnoreCase), which is false
            // for a null right. So "Abc" == "aBC" is true and null == "x" is false.
            if (node.NodeType == ExpressionType.Equal && node.Left.Type == typeof(string) &&
                node.Right.Type == typeof(string))
            {
                return Expression.Condition(
                    Expression.Call(null, ObjectReferenceEquals, node.Left, node.Right),
                    Expression.Constant(true),
                    Expression.Condition(
                        Expression.Call(null, ObjectReferenceEquals, node.Left, Expression.Constant(null)),
                        Expression.Constant(false),
                        Expression.Call(node.Left,
                                        StringEqualsStringWithComparison,
                                        node.Right,
                                        Expression.Constant(StringComparison.InvariantCultureIgnoreCase))));
            }

            // The mirror of the above with each outcome negated, so null != null and "Abc" !=
            // "abc" are both false.
            if (node.NodeType == ExpressionType.NotEqual && node.Left.Type == typeof(string) &&
                node.Right.Type == typeof(string))
            {
                return Expression.Condition(
                    Expression.Call(null, ObjectReferenceEquals, node.Left, node.Right),
                    Expression.Constant(false),
                    Expression.Condition(
                        Expression.Call(null, ObjectReferenceEquals, node.Left, Expression.Constant(null)),
                        Expression.Constant(true),
                        Expression.Not(
                            Expression.Call(
                                node.Left,
                                StringEqualsStringWithComparison,
                                node.Right,
                                Expression.Constant(StringComparison.InvariantCultureIgnoreCase)))));
            }

            // Other binary nodes, including string orderings, go through the default visitor,
            // which visits their children.
            return base.VisitBinary(node);
        }

        protected override Expression VisitMethodCall(MethodCallExpression? node)
        {
            // String methods are matched by exact MethodInfo, so only calls bound to string's own
            // one-argument overloads are rewritten; calls already passing a StringComparison have
            // two arguments and fall through.
            if (node?.Object != null
                && node.Arguments.Count == 1)
            {
                if (node.Method == StringContainsString)
                {
                    return Expression.Call(
                        node.Object,
                        StringContainsStringWithComparison,
                        node.Arguments[0],
                        Expression.Constant(StringComparison.InvariantCultureIgnoreCase));
                }

                if (node.Method == StringEqualsString)
                {
                    return Expression.Call(
                        node.Object,
                        StringEqualsStringWithComparison,
                        node.Arguments[0],
                        Expression.Constant(StringComparison.InvariantCultureIgnoreCase));
                }

                if (node.Method == StringStartsWithString)
                {
                    return Expression.Call(
                        node.Object,
                        StringStartsWithStringWithComparison,
                        node.Arguments[0],
                        Expression.Constant(StringComparison.InvariantCultureIgnoreCase));
                }

                if (node.Method == StringEndsWithString)
                {
                    return Expression.Call(
                        node.Object,
                        StringEndsWithStringWithComparison,
                        node.Arguments[0],
                        Expression.Constant(StringComparison.InvariantCultureIgnoreCase));
                }

                // IndexOf still returns a position, now found ignoring case: "Hello".IndexOf("LL")
                // becomes 2 instead of -1.
                if (node.Method == StringIndexOf)
                {
                    return Expression.Call(
                        node.Object,
                        StringIndexOfWithComparison,
                        node.Arguments[0],
                        Expression.Constant(StringComparison.InvariantCultureIgnoreCase));
                }

                // The instance call becomes the static Enumerable.Contains(collection, value,
                // comparer), so the receiver is searched by enumeration with the ignore-case
                // comparer.
                if (typeof(ICollection<string>).IsAssignableFrom(node.Object.Type) &&
                    node.Method.ToString() == CollectionContainsStringDescriptor)
                {
                    return Expression.Call(
                        null,
                        EnumerableContainsStringWithComparisonExtension,
                        node.Object,
                        node.Arguments[0],
                        Expression.Property(null, StringComparerInvariantAccessor));
                }
            }

            // Static two-argument calls are the extension forms of Contains.
            if (node?.Object == null && node?.Arguments.Count == 2)
            {
                if (node.Method == EnumerableContainsStringExtension)
                {
                    return Expression.Call(
                        null,
                        EnumerableContainsStringWithComparisonExtension,
                        node.Arguments[0],
                        node.Arguments[1],
                        Expression.Property(null, StringComparerInvariantAccessor));
                }

                if (MemoryExtensionsContainsStringExtension != null &&
                    node.Method == MemoryExtensionsContainsStringExtension)
                {
                    // The first argument may be wrapped in an implicit conversion to a span;
                    // unwrap it to obtain the original collection
                    var firstArg = node.Arguments[0];
                    // A span is not an IEnumerable<string>, so Enumerable.Contains needs the
                    // converted operand of op_Implicit rather than the span.
                    if (firstArg is MethodCallExpression { Method.Name: "op_Implicit" } spanMethodCall)
                    {
                        firstArg = spanMethodCall.Arguments[0];
                    }

                    return Expression.Call(
                        null,
                        EnumerableContainsStringWithComparisonExtension,
                        firstArg,
                        node.Arguments[1],
                        Expression.Property(null, StringComparerInvariantAccessor));
                }
            }

            // Unmatched calls go to the default visitor, which visits the receiver and arguments,
            // so comparisons nested there are still rewritten.
            return base.VisitMethodCall(node);
        }
    }
}
