/*
 * Lets callers branch on whether a grant covers all documents or only a ReferenceCollection
 * subset.
 */
using CalvaDor.MessageContracts;
using System;

namespace Octopus.Core.Security.Permissions;

public interface IGrantForSpecificScope<out TScopeDocument>
{
    T Apply<T>(Func<T> whenHasAccessToAllDocuments, Func<ReferenceCollection, T> whenHasAccessToASubsetOfDocuments);
}
