/*
 * Translates SCIM filter attribute paths into LINQ expression trees over User. The username,
 * displayname and active paths map to property reads on one shared parameter. The externalid path
 * maps to a custom extension node that holds the user's identities and the provider's claim key. A
 * caller turns that node into a predicate with BuildComparison: does any identity have any claim
 * with that key, and, for equality, a value that matches case-insensitively? Any other attribute,
 * or any operator other than pr, eq and ne on externalId, raises UnsupportedScimFilterException.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Octopus.Core.Model.Users;
using Octopus.Data.Model.User;

namespace Octopus.Core.Features.Scim._2._0.Filtering;

public class UnsupportedScimFilterException : Exception
{
    public UnsupportedScimFilterException(string message) : base(message) { }
    public UnsupportedScimFilterException(string message, Exception innerException) : base(message, innerException) { }
}

public class UserScimAttributeMapper : IScimAttributeMapper<User>
{
    /// <summary>
    /// Every expression this mapper builds refers to this one parameter instance, so a lambda over
    /// them must use this same instance as its parameter.
    /// </summary>
    public ParameterExpression EntityParameter { get; } = Expression.Parameter(typeof(User), "user");

    public Expression GetAttributeExpression(string attributePath, IdentityProviderName identityProviderName)
    {
        // Lowercasing the path makes attribute names case-insensitive, so "userName" and
        // "USERNAME" both match.
        return attributePath.ToLowerInvariant() switch
        {
            "username" => Expression.Property(EntityParameter, nameof(User.Username)),
            "displayname" => Expression.Property(EntityParameter, nameof(User.DisplayName)),
            "active" => Expression.Property(EntityParameter, nameof(User.IsActive)),
            "externalid" => GetUserExternalIdExpression(identityProviderName),
            _ => throw new UnsupportedScimFilterException($"Filtering by attribute '{attributePath}' is not supported.")
        };
    }

    /// <summary>
    /// The claim key depends on which identity provider the filter is evaluated for.
    /// </summary>
    Expression GetUserExternalIdExpression(IdentityProviderName identityProviderName)
    {
        var claimKey = UserExtensionMethods.GetClaimKeyForProvider(identityProviderName.Value);

        return new UserExternalIdExpression(Expression.Property(EntityParameter, nameof(User.Identities)), claimKey);
    }
}

/// <summary>
/// Marker node that stands in for externalId until BuildComparison replaces it with a real
/// predicate over the identities.
/// </summary>
internal class UserExternalIdExpression : Expression
{
    public Expression IdentitiesExpression { get; }

    public string ClaimKey { get; }

    public UserExternalIdExpression(Expression identitiesExpression, string claimKey)
    {
        IdentitiesExpression = identitiesExpression;
        ClaimKey = claimKey;
    }

    public override ExpressionType NodeType => ExpressionType.Extension;
    /// <summary>
    /// Typed as string so it can sit where a string attribute expression is expected.
    /// </summary>
    public override Type Type => typeof(string);

    /// <summary>
    /// Builds user.Identities.Any(i =&gt; i.IdentityClaims.Any(c =&gt; condition)), where the
    /// condition depends on the operator.
    /// </summary>
    public Expression BuildComparison(ScimComparisonOperator operatorType, string value)
    {
        var identityParam = Expression.Parameter(typeof(Identity), "i");
        var claimParam = Expression.Parameter(typeof(IdentityClaim), "c");

        Expression condition;
        // Present only needs a claim with the provider's key, whatever its value.
        if (operatorType == ScimComparisonOperator.Present)
        {
            condition = Expression.Equal(
                Expression.Property(claimParam, nameof(IdentityClaim.Key)),
                Expression.Constant(ClaimKey)
            );
        }
        else if (operatorType == ScimComparisonOperator.EqualTo || operatorType == ScimComparisonOperator.NotEqualTo)
        {
            // eq and ne need a value; a null value throws InvalidScimFilterException.
            var requiredValue = value ?? throw new InvalidScimFilterException($"Operator '{ScimFilterOperators.GetComparisonOperator(operatorType)}' requires a value for attribute 'externalId'.");

            if (operatorType == ScimComparisonOperator.NotEqualTo)
            {
                // ne is the negation of the whole eq predicate: it is true when no identity holds
                // a claim with this key and value.
                return Expression.Not(BuildComparison(ScimComparisonOperator.EqualTo, requiredValue));
            }

            var keyMatches = Expression.Equal(
                Expression.Property(claimParam, nameof(IdentityClaim.Key)),
                Expression.Constant(ClaimKey)
                );

            // Both sides are lowercased; for example, the filter value "ABC" becomes the constant
            // "abc" and matches a claim value of "Abc".
            var valueMatches = Expression.Equal(
                Expression.Call(
                    Expression.Property(claimParam, nameof(IdentityClaim.Value)),
                    StringToLowerMethod
                ),
                Expression.Constant(requiredValue.ToLower(), typeof(string))
                );

            condition = Expression.AndAlso(keyMatches, valueMatches);
        }
        else
        {
            // Every other operator, such as co or sw, is rejected for externalId.
            throw new UnsupportedScimFilterException($"Operator '{operatorType}' is not supported for externalId filtering.");
        }

        var claimsAccess = Expression.Property(identityParam, nameof(Identity.IdentityClaims));
        // Picks the Enumerable.Any overload with two parameters, the one that takes a source and a
        // predicate, closed over IdentityClaim.
        var anyClaimMethod = typeof(Enumerable).GetMethods().First(m => m.Name == "Any" && m.GetParameters().Length == 2).MakeGenericMethod(typeof(IdentityClaim));
        var claimLambda = Expression.Lambda<Func<IdentityClaim, bool>>(condition, claimParam);
        var anyClaimExpression = Expression.Call(anyClaimMethod, claimsAccess, claimLambda);

        var anyIdentityMethod = typeof(Enumerable).GetMethods().First(m => m.Name == "Any" && m.GetParameters().Length == 2).MakeGenericMethod(typeof(Identity));
        var identityLambda = Expression.Lambda<Func<Identity, bool>>(anyClaimExpression, identityParam);

        // The outer Any runs over the identities expression captured when this node was built.
        return Expression.Call(anyIdentityMethod, IdentitiesExpression, identityLambda);
    }

    /// <summary>
    /// Resolved once, as the parameterless string.ToLower overload.
    /// </summary>
    private static readonly MethodInfo StringToLowerMethod = typeof(string).GetMethod("ToLower", Type.EmptyTypes)!;
}
