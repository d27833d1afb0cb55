/*
 * Query restrictor for space partitions whose only real work is producing SQL conditions on the
 * [SpaceId] column. The capture and assert hooks do nothing, CanView returns true, and both
 * partition filters return their input unchanged. Deleting uses the same condition as viewing.
 */
using System;
using System.Collections.Generic;
using Octopus.Data.Model;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Spaces
{
    public class SpaceQueryRestrictor : IQueryRestrictor
    {
        /// <summary>
        /// Bracketed column name that is embedded directly into the SQL conditions built below.
        /// </summary>
        static readonly string SpaceIdColumn = "[SpaceId]";

        public void CaptureUnmodifiedData<TDocument>(TDocument document) where TDocument : class, IId
        {
        }

        public void AssertCanView<TDocument>(TDocument document, ISpacePartition documentPartition, IOctopusQueryExecutor queryExecutor) where TDocument : class, IId
        {
        }

        public void AssertSomePartitionsCanViewDocumentType<TDocument>(IEnumerable<ISpacePartition> partitions) where TDocument : class, IId
        {
        }

        /// <summary>
        /// Returns the partitions as given, and the strictness flag is not consulted.
        /// </summary>
        public IEnumerable<ISpacePartition> FilterToPartitionsThatCanViewDocumentType<TDocument>(IEnumerable<ISpacePartition> partitions, bool strictAssertionsForQueries) where TDocument : class, IId
        {
            return partitions;
        }

        public IEnumerable<ISpacePartition> FilterToPartitionsThatCanDeleteDocumentType<TDocument>(IEnumerable<ISpacePartition> partitions, bool strictAssertionsForQueries) where TDocument : class, IId
        {
            return partitions;
        }

        public string GetSqlRestrictionForViewingIn<TDocument>(ISpacePartition partition) where TDocument : class, IId
        {
            // Inside a space with id Spaces-1 this gives [SpaceId] = 'Spaces-1', with any single
            // quote doubled, so O'x becomes 'O''x'. A mixed-scoped model outside a space gives
            // [SpaceId] IS NULL. A model without IHaveSpace gives null, and other space-scoped
            // models outside a space throw from ForModel.
            return partition.ForModel<string, TDocument>(
                space => $"{SpaceIdColumn} = '{space.Id?.Replace("'", "''")}'",
                () => $"{SpaceIdColumn} IS NULL",
                () => null
            );
        }

        public string GetSqlRestrictionForDeletingIn<TDocument>(ISpacePartition partition) where TDocument : class, IId
        {
            // Deletes are therefore scoped to exactly the rows a view in the same partition would
            // select.
            return GetSqlRestrictionForViewingIn<TDocument>(partition);
        }

        public bool CanView<TDocument>(TDocument document, ISpacePartition documentPartition, IOctopusQueryExecutor queryExecutor) where TDocument : class, IId
        {
            return true;
        }

        public void AssertCanCreate<TDocument>(TDocument document, ISpacePartition documentPartition, IOctopusQueryExecutor queryExecutor) where TDocument : class, IId
        {
        }

        public void AssertCanUpdate<TDocument>(TDocument document, ISpacePartition documentPartition, IOctopusQueryExecutor queryExecutor)
            where TDocument : class, IId
        {
        }

        public void AssertCanDelete<TDocument>(TDocument document, ISpacePartition documentPartition, IOctopusQueryExecutor queryExecutor)
            where TDocument : class, IId
        {
        }
    }
}
