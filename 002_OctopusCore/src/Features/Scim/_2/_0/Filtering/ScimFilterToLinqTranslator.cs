/*
 * Applies a SCIM filter string to an IQueryable. The text is parsed into a node tree, each node is
 * turned into an expression over the mapper's entity parameter, and the result is wrapped in a
 * lambda passed to Queryable.Where. The static entry points pick the mapper for teams or users,
 * and every failure reaching them surfaces as InvalidScimFilterException.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using Octopus.Core.Model.Users;

namespace Octopus.Core.Features.Scim._2._0.Filtering;

public class ScimFilterToLinqTranslator<TEntity>(
    IdentityProviderName identityProviderName,
    IScimAttributeMapper<TEntity> attributeMapper)
{
    public Expression<Func<TEntity, bool>>? Translate(ScimFilterNode filter)
    {
        if (filter == null)
            return null;

        var body = TranslateNode(filter);
        // The lambda must use the same parameter instance the mapper built its property
        // expressions on, or the body would reference a parameter the lambda does not declare.
        return Expression.Lambda<Func<TEntity, bool>>(
            body,
            attributeMapper.EntityParameter
        );
    }

    Expression TranslateNode(ScimFilterNode node)
    {
        return node switch
        {
            ScimComparisonNode comparison => TranslateComparison(comparison),
            ScimLogicalBinaryNode binary => TranslateBinaryLogical(binary),
            ScimLogicalUnaryNode unary => TranslateUnaryLogical(unary),
            _ => throw new UnsupportedScimFilterException("Unsupported filter node type: " + node.GetType().Name)
        };
    }

    Expression TranslateComparison(ScimComparisonNode comparison)
    {
        // The path is lowered once here, and the lowered form goes both to the mapper and into
        // error messages.
        var attribute = comparison.AttributePath.ToLowerInvariant();
        var op = comparison.Operator;
        var value = comparison.Value;
        var expression = attributeMapper.GetAttributeExpression(attribute, identityProviderName);

        return ScimComparisonExpressionBuilder.BuildComparison(
            expression,
            op,
            value,
            attribute);
    }

    Expression TranslateBinaryLogical(ScimLogicalBinaryNode binary)
    {
        // Both operands are translated first; AndAlso and OrElse then give short-circuit
        // semantics.
        var left = TranslateNode(binary.LeftOperand);
        var right = TranslateNode(binary.RightOperand);
        return binary.Operator switch
        {
            ScimLogicalOperator.And => Expression.AndAlso(left, right),
            ScimLogicalOperator.Or => Expression.OrElse(left, right),
            _ => throw new UnsupportedScimFilterException($"Unsupported binary logical operator: {binary.Operator}")
        };
    }

    Expression TranslateUnaryLogical(ScimLogicalUnaryNode unary)
    {
        var operand = TranslateNode(unary.Operand);
        if (unary.Operator == ScimLogicalOperator.Not)
        {
            return Expression.Not(operand);
        }
        throw new UnsupportedScimFilterException($"Unsupported unary logical operator: {unary.Operator}");
    }
}

public static class ScimFilterToLinqTranslator
{
    /// <summary>
    /// Not an extension method, unlike the User overload.
    /// </summary>
    public static IQueryable<Team> ApplyFilter(IQueryable<Team> unfiltered, string requestFilter, IdentityProviderName identityProvider)
    {
        return ApplyFilter(unfiltered, requestFilter, identityProvider, new GroupScimAttributeMapper());
    }

    public static IQueryable<User> ApplyFilter(this IQueryable<User> unfiltered, string requestFilter, IdentityProviderName identityProvider)
    {
        return ApplyFilter(unfiltered, requestFilter, identityProvider, new UserScimAttributeMapper());
    }

    static IQueryable<TEntity> ApplyFilter<TEntity>(IQueryable<TEntity> unfiltered, string requestFilter,
        IdentityProviderName identityProvider,
        IScimAttributeMapper<TEntity> attributeMapper)
    {
        try
        {
            var filterNode = ScimFilterNode.Parse(requestFilter);
            // A blank or whitespace filter yields no node, so the query is returned unfiltered.
            if (filterNode == null)
            {
                return unfiltered;
            }
            var translator = new ScimFilterToLinqTranslator<TEntity>(identityProvider, attributeMapper);
            var lambda = translator.Translate(filterNode);
            // Where only composes the expression; errors raised when the query later runs are not
            // caught here.
            return lambda == null ? unfiltered : System.Linq.Queryable.Where(unfiltered, lambda);
        }
        catch (InvalidScimFilterException)
        {
            throw;
        }
        catch (UnsupportedScimFilterException ex)
        {
            // Unsupported filters are reported as invalid with their original message, so callers
            // handle a single exception type.
            throw new InvalidScimFilterException(ex.Message, ex);
        }
        catch (Exception ex)
        {
            // Any other exception, such as one from expression building, gets a generic message
            // and is kept as the inner exception.
            throw new InvalidScimFilterException("An unexpected error occurred while parsing the filter expression", ex);
        }
    }
}
