/*
 * Holds, for one reference-type document, separate lists of single-value and multi-value property
 * restriction scopes.
 */
using System.Collections.Generic;

namespace CalvaDor.Web.Infrastructure.Security.DocumentRestrictions
{
    public interface IDocumentScopes<TDocument> where TDocument : class
    {
        List<SingleValuePropertyRestrictionScope<TDocument>> SingleValueScopes { get; }
        List<MultiValuePropertyRestrictionScope<TDocument>> MultiValueScopes { get; }
    }
}
