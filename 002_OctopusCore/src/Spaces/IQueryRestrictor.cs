/*
 * Applies restrictions on document types and single documents within space partitions. Type-level
 * methods take a set of partitions and either assert that some of them can view, or narrow the set
 * to those that can view or delete. Per-partition methods return SQL restriction text for view or
 * delete queries. Document-level methods check a single document in its partition.
 */
using System.Collections.Generic;
using Octopus.Data.Model;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Spaces
{
    public interface IQueryRestrictor
    {
        void AssertSomePartitionsCanViewDocumentType<TDocument>(IEnumerable<ISpacePartition> partitions) where TDocument : class, IId;
        /// <summary>
        /// The view and delete filters share the same signature. The strictAssertionsForQueries
        /// flag is passed along unchanged by the caller.
        /// </summary>
        IEnumerable<ISpacePartition> FilterToPartitionsThatCanViewDocumentType<TDocument>(IEnumerable<ISpacePartition> partitions, bool strictAssertionsForQueries) where TDocument : class, IId;
        IEnumerable<ISpacePartition> FilterToPartitionsThatCanDeleteDocumentType<TDocument>(IEnumerable<ISpacePartition> partitions, bool strictAssertionsForQueries) where TDocument : class, IId;
        /// <summary>
        /// Returns a SQL string for one partition, not for a set of partitions.
        /// </summary>
        string GetSqlRestrictionForViewingIn<TDocument>(ISpacePartition partition) where TDocument : class, IId;
        string GetSqlRestrictionForDeletingIn<TDocument>(ISpacePartition partition) where TDocument : class, IId;
        /// <summary>
        /// CanView returns a bool. The AssertCan methods below return void, so their results reach
        /// the caller some other way.
        /// </summary>
        bool CanView<TDocument>(TDocument document, ISpacePartition documentPartition, IOctopusQueryExecutor queryExecutor) where TDocument : class, IId;

        /// <summary>
        /// Has the same shape as IRestriction's CaptureUnmodifiedData, but is generic over any IId
        /// document.
        /// </summary>
        void CaptureUnmodifiedData<TDocument>(TDocument document) where TDocument : class, IId;
        void AssertCanView<TDocument>(TDocument document, ISpacePartition documentPartition, IOctopusQueryExecutor queryExecutor) where TDocument : class, IId;
        void AssertCanCreate<TDocument>(TDocument document, ISpacePartition documentPartition, IOctopusQueryExecutor queryExecutor) where TDocument : class, IId;
        void AssertCanUpdate<TDocument>(TDocument document, ISpacePartition documentPartition, IOctopusQueryExecutor queryExecutor) where TDocument : class, IId;
        void AssertCanDelete<TDocument>(TDocument document, ISpacePartition documentPartition, IOctopusQueryExecutor queryExecutor) where TDocument : class, IId;
    }
}
