/*
 * Turns a SCIM attribute path into an expression over TEntity, built against EntityParameter and
 * chosen per identity provider, so that filters can form LINQ expression trees.
 */
using System.Linq.Expressions;

namespace Octopus.Core.Features.Scim._2._0.Filtering;

public interface IScimAttributeMapper<TEntity>
{
    ParameterExpression EntityParameter { get; }
    Expression GetAttributeExpression(string attributePath, IdentityProviderName identityProviderName);
}
