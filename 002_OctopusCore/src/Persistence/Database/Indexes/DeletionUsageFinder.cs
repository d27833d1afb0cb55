using System.Linq;
using Octopus.Core.Model.RelatedDocuments;
using Octopus.Core.RelationalStorage;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence.Database.Indexes
{
    /// <summary>
    /// Reads the RelatedDocument table: the ids of the documents whose rows say they refer to a
    /// given document. The result stays a query, so callers can use it as a subquery.
    /// </summary>
    class DeletionUsageFinder
    {
        readonly ITableNameProvider tableNameProvider;

        public DeletionUsageFinder(ITableNameProvider tableNameProvider)
        {
            this.tableNameProvider = tableNameProvider;
        }

        /// <summary>
        /// A RelatedDocument row names the referring document (Id, Table) and the document it refers
        /// to (RelatedDocumentId, RelatedDocumentTable); this matches the second pair and returns the
        /// first row ids.
        /// </summary>
        public IQueryable<object> FindUsages<TDocument>(IOctopusQueryExecutor queryExecutor, TDocument document) where TDocument : IId
        {
            var documentId = document.Id;
            var documentTable = tableNameProvider.GetTableNameFor(typeof(TDocument));

            return queryExecutor.Query<RelatedDocument>()
                .Where(r => r.RelatedDocumentId == documentId && r.RelatedDocumentTable == documentTable)
                .Select(r => (object)r.Id);
        }
    }
}
