/*
 * Maps SCIM group filter attributes onto Team properties; only displayName, matched
 * case-insensitively, is supported and becomes Team.Name.
 */
using System;
using System.Linq.Expressions;
using Octopus.Core.Model.Users;

namespace Octopus.Core.Features.Scim._2._0.Filtering;

public class GroupScimAttributeMapper : IScimAttributeMapper<Team>
{
    /// <summary>
    /// Property expressions are built on this single parameter, which the translator reuses as the
    /// lambda parameter.
    /// </summary>
    public ParameterExpression EntityParameter { get; } = Expression.Parameter(typeof(Team), "team");

    public Expression GetAttributeExpression(string attributePath, IdentityProviderName identityProviderName)
    {
        switch (attributePath.ToLowerInvariant())
        {
            case "displayname":
                return Expression.Property(EntityParameter, nameof(Team.Name));

            default:
                throw new UnsupportedScimFilterException($"Filtering by attribute '{attributePath}' is not supported.");
        }
    }
}
