/*
 * Loads the LibraryVariables document that belongs to a given library variable set.
 */
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Threading;
using Octopus.Core.Model.Variables;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Persistence;

namespace Octopus.Core.Features.LibraryVariableSets
{
    public static class LibraryVariablesDocumentStoreExtensionMethods
    {
        public static async Task<LibraryVariables> GetByVariableSet(this IReadOnlyDocumentStore<LibraryVariables, VariableSetIdentifier> documentStore, LibraryVariableSet libraryVariableSet, CancellationToken cancellationToken)
        {
            // The lookup key is built from the set's VariableSetId, not from the set's own Id.
            return await documentStore.GetAsync(new VariableSetDatabaseId(libraryVariableSet.VariableSetId), cancellationToken);
        }
    }
}
