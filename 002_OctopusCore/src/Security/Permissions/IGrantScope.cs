/*
 * Two grant scopes answer access questions, one for all documents and one for a fixed set of
 * references. Apply lets a caller branch on which case holds by passing one callback for each.
 * Allows checks a batch of ids against the scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Security.Permissions
{
    public class UnrestrictedGrantScope : IGrantScope
    {
        public T Apply<T>(Func<T> whenHasAccessToAllDocuments, Func<ReferenceCollection, T> whenHasAccessToASubsetOfDocuments)
        {
            return whenHasAccessToAllDocuments();
        }

        public bool Allows(IEnumerable<string> documentIds)
        {
            return true;
        }
    }

    public class RestrictedGrantScope : IGrantScope
    {
        readonly ReferenceCollection restrictedDocuments;

        public RestrictedGrantScope(ReferenceCollection restrictedDocuments)
        {
            this.restrictedDocuments = restrictedDocuments;
        }

        public T Apply<T>(Func<T> whenHasAccessToAllDocuments, Func<ReferenceCollection, T> whenHasAccessToASubsetOfDocuments)
        {
            return whenHasAccessToASubsetOfDocuments(restrictedDocuments);
        }

        public bool Allows(IEnumerable<string> documentIds)
        {
            // This is a set difference: it is true when every given id is in the restricted set,
            // using the default ordinal string equality. An empty input is allowed, while
            // {"A","B"} against {"A"} is refused.
            return !documentIds.Except(restrictedDocuments).Any();
        }
    }

}
