using System.Collections.Generic;
using Octopus.Core.RelationalStorage;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence.Database.Indexes;

/// <summary>
/// Finds only direct references; a deployment is found for a release, but not the project behind
/// that deployment.
/// </summary>
public interface IDocumentUsageFinder
{
    /// <summary>
    /// Finds the set of referencing documents across the entire database
    /// </summary>
    /// <typeparam name="TDocument"></typeparam>
    /// <typeparam name="TKey"></typeparam>
    /// <param name="document"></param>
    /// <returns></returns>
    List<IReferencingDocument> FindReferences<TDocument, TKey>(IOctopusQueryExecutor queryExecutor, TDocument document)
        where TDocument : IId<TKey>;
}
