/*
 * Turns one parsed comparison (an attribute expression from a mapper, an operator and a raw string
 * value) into a boolean expression tree for a LINQ query. Presence checks are handled before a
 * value is required. eq and ne compare strings case-insensitively by lowering both sides, while
 * co, sw and ew call the string method with the value as given. Ordering operators, and attributes
 * that are neither string nor bool, are rejected with UnsupportedScimFilterException.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace Octopus.Core.Features.Scim._2._0.Filtering;

public static class ScimComparisonExpressionBuilder
{
    /// <summary>
    /// Cached reflection lookups: the explicit parameter arrays select the single-string overloads,
    /// and ToLower its parameterless one, so the built calls bind to exactly these methods.
    /// </summary>
    private static readonly MethodInfo StringContainsMethod = typeof(string).GetMethod(nameof(string.Contains), [typeof(string)])!;
    private static readonly MethodInfo StringStartsWithMethod = typeof(string).GetMethod(nameof(string.StartsWith), [typeof(string)])!;
    private static readonly MethodInfo StringEndsWithMethod = typeof(string).GetMethod(nameof(string.EndsWith), [typeof(string)])!;
    private static readonly MethodInfo StringToLowerMethod = typeof(string).GetMethod(nameof(string.ToLower), Type.EmptyTypes)!;
    private static readonly MethodInfo StringIsNullOrWhiteSpaceMethod = typeof(string).GetMethod(nameof(string.IsNullOrWhiteSpace))!;

    public static Expression BuildComparison(Expression attributeExpression, ScimComparisonOperator operatorType, string? value, string attributePath)
    {
        // Handle special case for UserExternalIdExpression
        if (attributeExpression is UserExternalIdExpression userExternalIdExpression)
        {
            // UserExternalIdExpression builds its own comparison for every operator, including pr,
            // so none of the checks below apply to it.
            return userExternalIdExpression.BuildComparison(operatorType, value);
        }

        // pr must be tested before the value check, since the parser leaves Value null for it.
        if (operatorType == ScimComparisonOperator.Present)
            return BuildPresent(attributeExpression);

        // Every other operator needs a value; a missing one becomes an InvalidScimFilterException
        // naming the operator text, e.g. "eq".
        if (value == null)
            throw new InvalidScimFilterException($"Operator '{ScimFilterOperators.GetComparisonOperator(operatorType)}' requires a value for attribute '{attributePath}'.");

        // ne negates the whole eq expression, including its null check, so a null attribute gives
        // false for eq and true for ne.
        return operatorType switch
        {
            ScimComparisonOperator.EqualTo => BuildEquality(attributeExpression, value, attributePath),
            ScimComparisonOperator.NotEqualTo => Expression.Not(BuildEquality(attributeExpression, value, attributePath)),
            ScimComparisonOperator.Contains => BuildStringOperation(attributeExpression, value, StringContainsMethod, attributePath),
            ScimComparisonOperator.StartsWith => BuildStringOperation(attributeExpression, value, StringStartsWithMethod, attributePath),
            ScimComparisonOperator.EndsWith => BuildStringOperation(attributeExpression, value, StringEndsWithMethod, attributePath),
            ScimComparisonOperator.GreaterThan => throw new UnsupportedScimFilterException($"Operator 'gt' is not supported for attribute '{attributePath}'."),
            ScimComparisonOperator.GreaterThanOrEqualTo => throw new UnsupportedScimFilterException($"Operator 'ge' is not supported for attribute '{attributePath}'."),
            ScimComparisonOperator.LessThan => throw new UnsupportedScimFilterException($"Operator 'lt' is not supported for attribute '{attributePath}'."),
            ScimComparisonOperator.LessThanOrEqualTo => throw new UnsupportedScimFilterException($"Operator 'le' is not supported for attribute '{attributePath}'."),
            _ => throw new UnsupportedScimFilterException($"Unsupported operator: {operatorType}")
        };
    }

    private static Expression BuildEquality(Expression attributeExpression, string value, string attributePath)
    {
        // Booleans accept whatever bool.TryParse accepts, so "true", "True" and "FALSE" all parse;
        // anything else is invalid rather than unsupported.
        if (attributeExpression.Type == typeof(bool))
        {
            if (!bool.TryParse(value, out var boolValue))
                throw new InvalidScimFilterException($"Invalid boolean value '{value}' for attribute '{attributePath}'.");
            return Expression.Equal(attributeExpression, Expression.Constant(boolValue));
        }

        if (attributeExpression.Type == typeof(string))
        {
            // The null check comes first in AndAlso, so ToLower is never called on a null
            // attribute; with both sides lowered, "Admins" eq "admins" matches.
            var nullCheck = Expression.NotEqual(attributeExpression, Expression.Constant(null, typeof(string)));
            var toLower = Expression.Call(attributeExpression, StringToLowerMethod);
            var constant = Expression.Constant(value.ToLower(), typeof(string));
            var comparison = Expression.Equal(toLower, constant);
            return Expression.AndAlso(nullCheck, comparison);
        }

        throw new UnsupportedScimFilterException($"Equality comparison not supported for attribute '{attributePath}' of type {attributeExpression.Type}.");
    }

    private static Expression BuildStringOperation(Expression attributeExpression, string value, MethodInfo method, string attributePath)
    {
        // Only strings support co, sw and ew; a bool attribute throws here.
        if (attributeExpression.Type != typeof(string))
            throw new UnsupportedScimFilterException($"String operation '{method.Name}' is not supported for attribute '{attributePath}' of type {attributeExpression.Type}.");

        // AndAlso short-circuits, so a null attribute yields false instead of calling the method
        // on null.
        var nullCheck = Expression.NotEqual(attributeExpression, Expression.Constant(null, typeof(string)));
        var call = Expression.Call(attributeExpression, method, Expression.Constant(value));

        return Expression.AndAlso(nullCheck, call);
    }
    
    private static Expression BuildPresent(Expression attributeExpression)
    {
        // A non-nullable bool always holds a value, so pr on it is always true.
        if (attributeExpression.Type == typeof(bool))
            return Expression.Constant(true);

        var presenceCheck = Expression.NotEqual(attributeExpression, Expression.Constant(null, attributeExpression.Type));

        // Strings also count as absent when empty or whitespace only, so both "" and "  " fail pr.
        if (attributeExpression.Type == typeof(string))
        {
            var notNullOrWhiteSpaceCheck = Expression.Not(Expression.Call(StringIsNullOrWhiteSpaceMethod, attributeExpression));
            return Expression.AndAlso(presenceCheck, notNullOrWhiteSpaceCheck);
        }

        return presenceCheck;
    }
}
