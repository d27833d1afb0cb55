/*
 * Rewrites LINQ expression trees so that SpaceId filter values are wrapped in EF.Constant, which
 * makes EF Core inline them into the SQL as literals instead of sending them as parameters. Two
 * shapes are rewritten: an equality between a property named SpaceId and a field of type SpaceId,
 * in either order, and an instance Contains call on a collection assignable to
 * IEnumerable<SpaceId>. All other nodes go through the base visitor.
 */
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Persistence.Database.Functions.Relational.Queryable;

public class ConstantizeSpaceFilterExpressionVisitor : ExpressionVisitor
{
    /// <summary>
    /// Found once by name; Single throws during type initialization unless EF exposes exactly one
    /// public static method named Constant.
    /// </summary>
    private static readonly MethodInfo EfConstantMethodInfo = typeof(EF).GetMethods(BindingFlags.Public | BindingFlags.Static)
        .Single(m => m.Name == nameof(EF.Constant));

    protected override Expression VisitBinary(BinaryExpression node)
    {
        if (node.NodeType is ExpressionType.Equal && IsSpaceIdComparison(node.Left, node.Right, out var leftIsValue))
        {
            // The generic argument is the static type of the value side, for example SpaceId for a
            // captured field.
            var method = EfConstantMethodInfo.MakeGenericMethod(leftIsValue ? node.Left.Type : node.Right.Type);

            return !leftIsValue
                ? Expression.Equal(node.Left, Expression.Call(null, method, node.Right))
                : Expression.Equal(Expression.Call(null, method, node.Left), node.Right);
        }

        return base.VisitBinary(node);
    }

    protected override Expression VisitMethodCall(MethodCallExpression node)
    {
        if (node.Method.Name == "Contains")
        {
            var left = node.Object;

            // Static calls such as Enumerable.Contains have a null Object and are left as they
            // are; only instance Contains methods match.
            if (left != null && left.Type.IsAssignableTo(typeof(IEnumerable<SpaceId>)))
            {
                var method = EfConstantMethodInfo.MakeGenericMethod(node.Object.Type);
                return Expression.Call(
                    Expression.Call(null, method, node.Object),
                    node.Method,
                    node.Arguments[0]
                );
            }
        }

        return base.VisitMethodCall(node);
    }

    /// <summary>
    /// Matches only a property named exactly SpaceId on one side and a field (not a property or
    /// constant) of type SpaceId on the other; leftIsValue reports which side holds the field.
    /// </summary>
    private static bool IsSpaceIdComparison(Expression nodeLeft, Expression nodeRight, out bool leftIsValue)
    {
        if (nodeLeft is MemberExpression { Member.MemberType: MemberTypes.Property, Member.Name: "SpaceId" }
            && nodeRight is MemberExpression member && member.Member.MemberType == MemberTypes.Field
                                                    && member.Type == typeof(SpaceId))
        {
            leftIsValue = false;
            return true;
        }

        if (nodeRight is MemberExpression { Member.MemberType: MemberTypes.Property, Member.Name: "SpaceId" }
            && nodeLeft is MemberExpression expression && expression.Member.MemberType == MemberTypes.Field
                                                      && expression.Type == typeof(SpaceId))
        {
            leftIsValue = true;
            return true;
        }

        leftIsValue = false;
        return false;
    }
}
