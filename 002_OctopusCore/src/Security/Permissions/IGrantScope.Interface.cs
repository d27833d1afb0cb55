/*
 * Describes how far a grant reaches. Apply calls one of two callbacks: one for access to all
 * documents, the other given the ReferenceCollection subset.
 */
using CalvaDor.MessageContracts;
using System.Collections.Generic;

namespace Octopus.Core.Security.Permissions
{
    public interface IGrantScope
    {
        T Apply<T>(System.Func<T> whenHasAccessToAllDocuments, System.Func<ReferenceCollection, T> whenHasAccessToASubsetOfDocuments);

        /// <summary>
        /// Takes a set of document IDs and returns a bool.
        /// </summary>
        bool Allows(IEnumerable<string> documentIds);
    }
}
