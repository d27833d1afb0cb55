/*
 * Finds the documents that refer to a given document, using the caller's query executor.
 */
using System.Collections.Generic;
using Nevermore;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Persistence.Indexes
{
    public interface IDocumentUsageFinder
    {
        List<ReferencingDocument> FindReferences<TDocument>(IOctopusQueryExecutor queryExecutor,  TDocument document);
    }
}
