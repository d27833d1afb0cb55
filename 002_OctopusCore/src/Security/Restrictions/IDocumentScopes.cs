/*
 * The scope properties of a document type, split into single-value and multi-value properties,
 * each given as a read-only list.
 */
using Octopus.Core.Security.Permissions;
using System.Collections.Generic;

namespace Octopus.Core.Security.Restrictions;

public interface IDocumentScopes<TDocument> where TDocument : class
{
    IReadOnlyList<SingleValuePropertyRestrictionScopeBase<TDocument>> SingleValueScopes { get; }
    IReadOnlyList<MultiValuePropertyRestrictionScopeBase<TDocument>> MultiValueScopes { get; }
}
