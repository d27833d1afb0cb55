/*
 * Declares an async lookup of variables scoped to one document ID through a given scope field.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Variables;

namespace Octopus.Core.Features.Variables;

public interface ISinglyScopedVariableFinder
{
    Task<VariablesScopedToDocumentResource> Find(string documentId, ScopeField scopeField, CancellationToken cancellationToken);
}
