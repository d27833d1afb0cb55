/*
 * Bundles a query executor, the deleted document's id and its referencing documents into one
 * object whose properties are read-only after construction.
 */
using System.Collections.Generic;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Persistence.Database.Deletion
{
    public class VetoContext
    {
        public VetoContext(IOctopusQueryExecutor queryExecutor, string deletedDocumentId, IEnumerable<IReferencingDocument> referencedDocuments)
        {
            QueryExecutor = queryExecutor;
            DeletedDocumentId = deletedDocumentId;
            ReferencedDocuments = referencedDocuments;
        }

        public string DeletedDocumentId { get; }

        /// <summary>
        /// The sequence is stored as given without copying, so a lazily evaluated sequence is
        /// enumerated again each time it is read.
        /// </summary>
        public IEnumerable<IReferencingDocument> ReferencedDocuments { get; }
        public IOctopusQueryExecutor QueryExecutor { get; }
    }
}
