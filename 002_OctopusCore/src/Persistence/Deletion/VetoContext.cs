using Nevermore;
using System.Collections.Generic;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Persistence.Deletion
{
    // A plain old CLR object passed in to vetoes with information about the deletion that is about to
    // occur and that can allow the veto to perform the check associated with the veto
    public class VetoContext
    {
        public string DeletedDocumentId { get; }
        public IEnumerable<ReferencingDocument> ReferencedDocuments { get; }
        public IOctopusQueryExecutor QueryExecutor { get; }

        /// <summary>
        /// Stores the arguments as given without null checks or copying, so the enumerable is read
        /// lazily by each veto and may be enumerated more than once.
        /// </summary>
        public VetoContext(IOctopusQueryExecutor queryExecutor, string deletedDocumentId, IEnumerable<ReferencingDocument> referencedDocuments)
        {
            QueryExecutor = queryExecutor;
            DeletedDocumentId = deletedDocumentId;
            ReferencedDocuments = referencedDocuments;
        }
    }
}
