/*
 * Puts a principal and a set of space partitions, held in an OctopusQueryContext, between callers
 * and a raw query executor, so that document loads, table and delete queries, inserts, updates and
 * deletes are checked before or after reaching the database. The checks come from two restrictors,
 * one for spaces and one for permissions, which are rebuilt from the current context on each
 * access. Reads assert or filter per document, table and delete queries get a SQL restriction
 * built from the partitions the principal may use, and writes assert before delegating. The As,
 * ForSpace and ApplyChecksToResultsOnly methods leave this instance unchanged and return a new
 * executor over the same raw transaction with a new context. Raw SQL, scalar, reader and
 * id-allocation calls pass straight through unchecked.
 */
using System.Data;
using System.Linq;
using System;
using System.Collections.Generic;
using NCrontab.Advanced.Extensions;
using Nevermore;
using CommandParameterValues = Nevermore.CommandParameterValues;
using Octopus.Data.Model;
using Octopus.Core.Model;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;
using Octopus.CoreUtilities;
using CalvaDor.Extensibility.HostServices.Infrastructure;
using CalvaDor.Web.Infrastructure.Security;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Infrastructure
{
    public class OctopusQueryExecutor : IOctopusQueryExecutor
    {
        /// <summary>
        /// The unchecked executor that every call ends at; executors derived through
        /// CreateQueryExecutorWithNewContext share this same instance.
        /// </summary>
        readonly IQueryExecutor rawTransaction;
        private readonly IUnScopedPrincipalFactory principalFactory;
        private readonly ISpacePartitionsFactory spacePartitionFactory;

        public OctopusQueryExecutor(IQueryExecutor rawTransaction,
            IUnScopedPrincipalFactory principalFactory,
            ISpacePartitionsFactory spacePartitionFactory,
            OctopusQueryContext octopusQueryContext)
        {
            this.rawTransaction = rawTransaction;
            this.principalFactory = principalFactory;
            this.spacePartitionFactory = spacePartitionFactory;
            QueryContext = octopusQueryContext;
        }

        /// <summary>
        /// Switches to the system admin principal from the factory while keeping the current
        /// partitions and strictness setting.
        /// </summary>
        public IOctopusQueryExecutor AsUserWithAllPermissions(string explanation = null)
        {
            return As(principalFactory.SystemAdmin());
        }

        public IOctopusQueryExecutor AsSystemRunner()
        {
            return As(principalFactory.SystemRunner());
        }

        public IOctopusQueryExecutor As(IOctopusPrincipalInternal newPrincipal)
        {
            return CreateQueryExecutorWithNewContext(newPrincipal,
                QueryContext.AllSpacePartitions,
                QueryContext.StrictAssertionsForQueries);
        }

        /// <summary>
        /// The creator is called once, with this executor's partitions, so the new principal can be
        /// built for the same partitions the new executor will use.
        /// </summary>
        public IOctopusQueryExecutor As(Func<IAllSpacePartitions, IOctopusPrincipalInternal> principalCreator)
        {
            return CreateQueryExecutorWithNewContext(principalCreator(QueryContext.AllSpacePartitions),
                QueryContext.AllSpacePartitions,
                QueryContext.StrictAssertionsForQueries);
        }

        /// <summary>
        /// Keeps principal and partitions and only sets the strictness flag to false; that flag is
        /// what GetPartitionsWithViewAccess and GetPartitionsWithDeleteAccess pass to the
        /// restrictors.
        /// </summary>
        public IOctopusQueryExecutor ApplyChecksToResultsOnly()
        {
            return CreateQueryExecutorWithNewContext(QueryContext.Principal,
                QueryContext.AllSpacePartitions,
                false);
        }

        /// <summary>
        /// The definition is expanded by the factory into concrete partitions, then handled as in
        /// ForSpacePartitions.
        /// </summary>
        public IOctopusQueryExecutor ForSpaceContext(SpacePartitionsDefinition definition)
        {
            return ForSpacePartitions(spacePartitionFactory.FromSpacePartitionsDefinition(definition).All().ToArray());
        }

        public IOctopusQueryExecutor ForSpacePartitions(params ISpacePartition[] spacePartitions)
        {
            // The new context sees exactly the partitions given here, replacing the current set
            // rather than adding to it.
            var allSpacePartitions = new LoadedAllSpacePartitions(spacePartitions);

            return CreateQueryExecutorWithNewContext(QueryContext.Principal,
                allSpacePartitions,
                QueryContext.StrictAssertionsForQueries);
        }

        public OctopusQueryContext QueryContext { get; }

        /// <summary>
        /// Built fresh on every access, so the permission restrictor always uses this instance's
        /// principal and resolver; the order matters where Aggregate passes partitions through the
        /// restrictors one after another.
        /// </summary>
        IEnumerable<IQueryRestrictor> QueryRestrictors => new IQueryRestrictor[]
        {
            new SpaceQueryRestrictor(),
            new PermissionsQueryRestrictor(QueryContext.TypeRestrictionsResolver, QueryContext.Principal)
        };

        IOctopusQueryExecutor CreateQueryExecutorWithNewContext(IOctopusPrincipalInternal newPrincipal,
            IAllSpacePartitions newAllSpacePartitions,
            bool newStrictAssertionsForQueries)
        {
            // Only principal, partitions and strictness can change; the type restrictions resolver
            // is carried over as is.
            var newQueryContext = new OctopusQueryContext(newAllSpacePartitions,
                newPrincipal,
                newStrictAssertionsForQueries,
                QueryContext.TypeRestrictionsResolver);

            return new OctopusQueryExecutor(rawTransaction, principalFactory, spacePartitionFactory, newQueryContext);
        }

        public TResult ExecuteScalar<TResult>(string query, CommandParameterValues args = null,
            int? commandTimeoutSeconds = null)
        {
            return rawTransaction.ExecuteScalar<TResult>(query, args, commandTimeoutSeconds);
        }

        public void ExecuteReader(string query, Action<IDataReader> readerCallback)
        {
            rawTransaction.ExecuteReader(query, readerCallback);
        }

        public void ExecuteReader(string query, CommandParameterValues args, Action<IDataReader> readerCallback)
        {
            rawTransaction.ExecuteReader(query, args, readerCallback);
        }

        public IEnumerable<TDocument> ExecuteReader<TDocument>(string query, CommandParameterValues args,
            int? commandTimeoutSeconds = null)
        {
            return rawTransaction.ExecuteReader<TDocument>(query, args, commandTimeoutSeconds);
        }

        public IEnumerable<TDocument> ExecuteReaderWithProjection<TDocument>(string query, CommandParameterValues args,
            Func<IProjectionMapper, TDocument> projectionMapper, int? commandTimeoutSeconds = null)
        {
            return rawTransaction.ExecuteReaderWithProjection(query, args, projectionMapper, commandTimeoutSeconds);
        }

        public int ExecuteNonQuery(string query, CommandParameterValues args = null,
            int? commandTimeoutSeconds = null)
        {
            return rawTransaction.ExecuteNonQuery(query, args, commandTimeoutSeconds);
        }

        public ITableSourceQueryBuilder<TDocument> TableQuery<TDocument>() where TDocument : class, IId
        {
            // Partitions are narrowed by both restrictors first, and only the survivors contribute
            // SQL.
            var partitionsToCheck = GetPartitionsWithViewAccess<TDocument>().ToArray();

            var queryRestriction = GetQueryRestriction(
                partitionsToCheck,
                (restrictor, partition) => restrictor.GetSqlRestrictionForViewingIn<TDocument>(partition));

            Maybe<Func<IQueryBuilder<TDocument>, IQueryBuilder<TDocument>>> NoPrequeryAction()
                => Maybe<Func<IQueryBuilder<TDocument>, IQueryBuilder<TDocument>>>.None;

            var rawQuery = rawTransaction.TableQuery<TDocument>();
            // An empty or whitespace restriction adds no Where clause; otherwise the clause is
            // wrapped as a pre-query action for the builder, which also receives
            // CaptureUnmodifiedData as a callback. With no permitted partitions the restriction is
            // "1 = 0", so rows are blocked rather than left unfiltered.
            var prequeryAction = queryRestriction.IsNullOrWhiteSpace()
                ? NoPrequeryAction()
                : new Func<IQueryBuilder<TDocument>, IQueryBuilder<TDocument>>(queryBuilder => queryBuilder.Where(queryRestriction))
                    .AsSome();

            return new TableSourceQueryBuilder<TDocument>(rawQuery, prequeryAction, CaptureUnmodifiedData);
        }

        public IDeleteQueryBuilder<TDocument> DeleteQuery<TDocument>() where TDocument : class, IId
        {
            var partitionsToCheck = GetPartitionsWithDeleteAccess<TDocument>().ToArray();

            var queryRestriction = GetQueryRestriction(
                partitionsToCheck,
                (restrictor, partition) => restrictor.GetSqlRestrictionForDeletingIn<TDocument>(partition));

            // Delete queries use the same partition narrowing and SQL building as TableQuery, but
            // with the delete rules of each restrictor.
            var rawQuery = rawTransaction.DeleteQuery<TDocument>();

            // An empty restriction returns the raw delete query with no filter.
            return string.IsNullOrEmpty(queryRestriction) ? rawQuery : rawQuery.Where(queryRestriction);
        }

        public TDocument Load<TDocument>(string id) where TDocument : class, IId
        {
            // We don't want to return null in cases where something goes wrong or the id comes from another space
            // so we first check if the user has the ability to see any of this document type
            AssertCanViewDocumentTypeInAnyPartition<TDocument>();

            // A missing row returns null only after the type-level check above has passed.
            var loadedDocument = rawTransaction.Load<TDocument>(id);

            if (loadedDocument == null)
                return null;

            // Throws if the document's partition is not in this context or if any restrictor
            // refuses it; on success the restrictors record its unmodified state.
            AssertLoadedResultCanBeViewed(loadedDocument);

            return loadedDocument;
        }

        public TDocument[] Load<TDocument>(IEnumerable<string> ids) where TDocument : class, IId
        {
            var partitionsWithViewAccess = GetPartitionsWithViewAccess<TDocument>();

            // With no permitted partitions the database is not queried at all.
            if (partitionsWithViewAccess.None()) return new TDocument[0];

            // Unlike the single-id Load, documents the principal may not view are silently dropped
            // instead of raising; ToArray forces the filtering and capture to run now.
            return FilterLoadedResults(
                rawTransaction.Load<TDocument>(ids),
                partitionsWithViewAccess
            ).ToArray();
        }

        public IEnumerable<TDocument> LoadStream<TDocument>(IEnumerable<string> ids) where TDocument : class, IId
        {
            var partitionsWithViewAccess = GetPartitionsWithViewAccess<TDocument>();

            if (partitionsWithViewAccess.None()) return Enumerable.Empty<TDocument>();

            // The filter is lazy here: each document is checked and captured only as the caller
            // enumerates.
            return FilterLoadedResults(
                rawTransaction.LoadStream<TDocument>(ids),
                partitionsWithViewAccess
            );
        }

        public TDocument LoadRequired<TDocument>(string id) where TDocument : class, IId
        {
            // We don't want to return null in cases where something goes wrong or the id comes from another space
            // so we first check if the user has the ability to see any of this document type
            AssertCanViewDocumentTypeInAnyPartition<TDocument>();

            // Unlike Load there is no null branch; the loaded document goes straight to the view
            // assertion.
            var loadedDocument = rawTransaction.LoadRequired<TDocument>(id);

            AssertLoadedResultCanBeViewed(loadedDocument);

            return loadedDocument;
        }

        public TDocument[] LoadRequired<TDocument>(IEnumerable<string> ids) where TDocument : class, IId
        {
            // We don't want to return null in cases where something goes wrong or the id comes from another space
            // so we first check if the user has the ability to see any of this document type
            AssertCanViewDocumentTypeInAnyPartition<TDocument>();

            var loadedDocuments = rawTransaction.LoadRequired<TDocument>(ids);

            // A single unviewable document makes the whole call throw.
            loadedDocuments.ForEach(AssertLoadedResultCanBeViewed);

            return loadedDocuments;
        }

        public void Insert<TDocument>(TDocument instance) where TDocument : class, IId
        {
            // The assertion runs first, so a refused insert never reaches the raw transaction.
            AssertCanCreate(instance);

            rawTransaction.Insert(instance);
        }

        public void Insert<TDocument>(string tableName, TDocument instance) where TDocument : class, IId
        {
            AssertCanCreate(instance);

            rawTransaction.Insert(tableName, instance);
        }

        public void Insert<TDocument>(TDocument instance, string customAssignedId) where TDocument : class, IId
        {
            AssertCanCreate(instance);

            rawTransaction.Insert(instance, customAssignedId);
        }

        public void Insert<TDocument>(string tableName, TDocument instance, string customAssignedId,
            string tableHint = null,
            int? commandTimeoutSeconds = null) where TDocument : class, IId
        {
            AssertCanCreate(instance);

            rawTransaction.Insert(tableName, instance, customAssignedId, tableHint, commandTimeoutSeconds);
        }

        public void InsertMany<TDocument>(string tableName, IReadOnlyCollection<TDocument> instances,
            bool includeDefaultModelColumns,
            string tableHint = null) where TDocument : class, IId
        {
            // Every instance is asserted before any is written, so one refused instance stops the
            // whole batch.
            instances.ForEach(AssertCanCreate);

            rawTransaction.InsertMany(tableName, instances, includeDefaultModelColumns, tableHint);
        }

        public void Update<TDocument>(TDocument instance, string tableHint = null, int? commandTimeoutSeconds = null)
            where TDocument : class, IId
        {
            AssertCanUpdate(instance);

            rawTransaction.Update(instance, tableHint, commandTimeoutSeconds);
        }

        public void Delete<TDocument>(TDocument instance, int? commandTimeoutSeconds = null)
            where TDocument : class, IId
        {
            AssertCanDelete(instance);

            rawTransaction.Delete(instance, commandTimeoutSeconds);
        }

        public void DeleteById<TDocument>(string id, int? commandTimeoutSeconds = null) where TDocument : class, IId
        {
            // Loaded through the raw transaction, so no view check applies; an unknown id is a
            // silent no-op, and Delete then asserts delete rights on the loaded document.
            var document = rawTransaction.Load<TDocument>(id);
            if (document == null)
                return;
            Delete(document, commandTimeoutSeconds);
        }

        /// <summary>
        /// Id allocation is not checked against principal or partitions.
        /// </summary>
        public string AllocateId(Type documentType)
        {
            return rawTransaction.AllocateId(documentType);
        }

        public string AllocateId(string tableName, string idPrefix)
        {
            return rawTransaction.AllocateId(tableName, idPrefix);
        }

        /// <summary>
        /// The create, update and delete checks share one pattern: resolve the document's
        /// partition, which throws on a mismatch, then let every restrictor assert in order.
        /// </summary>
        void AssertCanDelete<TDocument>(TDocument instance) where TDocument : class, IId
        {
            var partition = GetPartitionFor(instance);

            QueryRestrictors.ForEach(qr => qr.AssertCanDelete(instance, partition, this));
        }

        void AssertCanCreate<TDocument>(TDocument instance) where TDocument : class, IId
        {
            var partition = GetPartitionFor(instance);

            QueryRestrictors.ForEach(qr => qr.AssertCanCreate(instance, partition, this));
        }

        void AssertCanUpdate<TDocument>(TDocument instance) where TDocument : class, IId
        {
            var partition = GetPartitionFor(instance);

            QueryRestrictors.ForEach(qr => qr.AssertCanUpdate(instance, partition, this));
        }


        IEnumerable<TDocument> FilterLoadedResults<TDocument>(IEnumerable<TDocument> documents,
            ISpacePartition[] partitions)
            where TDocument : class, IId
        {
            // The partitions here are the view-permitted ones, so a document from any other
            // partition maps to no partition and is excluded.
            var modelSpacePartitions = new ModelSpacePartitions(new LoadedAllSpacePartitions(partitions));

            return documents.Where(d => IncludeInLoadedResults(d, modelSpacePartitions));
        }

        bool IncludeInLoadedResults<TDocument>(TDocument document, ModelSpacePartitions modelSpacePartitions)
            where TDocument : class, IId
        {
            // No matching partition gives false; otherwise every restrictor must allow viewing,
            // and All stops at the first refusal.
            var canView = modelSpacePartitions
                .PartitionFor(document)
                .SelectValueOr(p => QueryRestrictors.All(qr => qr.CanView(document, p, this)), false);

            // Only documents that are returned get their unmodified state captured.
            if (canView)
                CaptureUnmodifiedData(document);

            return canView;
        }

        void AssertLoadedResultCanBeViewed<TDocument>(TDocument document) where TDocument : class, IId
        {
            var partition = GetPartitionFor(document);

            QueryRestrictors.ForEach(qr => qr.AssertCanView(document, partition, this));

            CaptureUnmodifiedData(document);
        }

        /// <summary>
        /// Gives every restrictor the chance to record a loaded document's state, for each document
        /// that loads return.
        /// </summary>
        void CaptureUnmodifiedData<TDocument>(TDocument document) where TDocument : class, IId
        {
            QueryRestrictors.ForEach(qr => qr.CaptureUnmodifiedData(document));
        }

        ISpacePartition GetPartitionFor(IId document)
        {
            // Uses all partitions of the context, not only the view-permitted ones.
            var documentPartition = new ModelSpacePartitions(QueryContext.AllSpacePartitions).PartitionFor(document);

            // The helper always throws, so Value is read only when a partition was found.
            if (!documentPartition.Some())
                DocumentPartitionDoesNotMatchExecutionPartition(document);

            return documentPartition.Value;
        }

        IEnumerable<ISpacePartition> PartitionsForDocumentType(Type documentType)
        {
            return new ModelSpacePartitions(QueryContext.AllSpacePartitions).AllFor(documentType);
        }

        static void DocumentPartitionDoesNotMatchExecutionPartition(IId document)
        {
            // A space id is reported only for documents implementing IHaveSpace; others report
            // null.
            var collidingSpaceId = document is IHaveSpace spaceDocument ? spaceDocument.SpaceId : null;
            throw new MismatchedSpaceIdException(document.Id, collidingSpaceId);
        }

        void AssertCanViewDocumentTypeInAnyPartition<TDocument>() where TDocument : class, IId
        {
            // Each restrictor receives every partition that holds this document type and decides
            // whether any of them may be viewed.
            QueryRestrictors.ForEach(qr =>
                qr.AssertSomePartitionsCanViewDocumentType<TDocument>(PartitionsForDocumentType(typeof(TDocument))));
        }

        ISpacePartition[] GetPartitionsWithViewAccess<TDocument>() where TDocument : class, IId
        {
            var dataPartitions = PartitionsForDocumentType(typeof(TDocument));

            // Aggregate threads the list through the restrictors: SpaceQueryRestrictor filters
            // first, then PermissionsQueryRestrictor filters what is left. For partitions A, B, C,
            // if the first keeps A and B and the second keeps only B, the result is [B].
            return QueryRestrictors.Aggregate(
                    dataPartitions,
                    (p, qr) => qr.FilterToPartitionsThatCanViewDocumentType<TDocument>(p,
                        QueryContext.StrictAssertionsForQueries)
                )
                .ToArray();
        }

        IEnumerable<ISpacePartition> GetPartitionsWithDeleteAccess<TDocument>()
            where TDocument : class, IId
        {
            var dataPartitions = PartitionsForDocumentType(typeof(TDocument));

            // Same threading as for view access, but with each restrictor's delete filter.
            return QueryRestrictors.Aggregate(
                    dataPartitions,
                    (p, qr) => qr.FilterToPartitionsThatCanDeleteDocumentType<TDocument>(p,
                        QueryContext.StrictAssertionsForQueries)
                )
                .ToArray();
        }


        /// <summary>
        /// Builds an OR over partitions of an AND of each restrictor's fragment for that partition.
        /// With partitions P1 and P2, where P1 gets "a" and "b" and P2 gets "c" and an empty
        /// string, the result is roughly (a AND b) OR (c).
        /// </summary>
        string GetQueryRestriction(ISpacePartition[] partitions,
            Func<IQueryRestrictor, ISpacePartition, string> getSqlRestriction)
        {
            const string blockAllQuery = "1 = 0";

            // No partitions gives a condition no row satisfies, so the caller's query matches
            // nothing instead of everything.
            if (partitions.None())
                return blockAllQuery;

            var queryBuilder = new ConditionBuilder();

            queryBuilder.PushOr();

            foreach (var partition in partitions)
            {
                var partitionSegment = new ConditionBuilder();

                partitionSegment.PushAnd();

                foreach (var restrictor in QueryRestrictors)
                {
                    var restrictionQuery = getSqlRestriction(restrictor, partition);

                    // Empty fragments are skipped so they add no empty terms to the AND.
                    if (!string.IsNullOrEmpty(restrictionQuery))
                        partitionSegment.Condition(restrictionQuery);
                }

                partitionSegment.Pop();

                var restrictedSegment = partitionSegment.ToString();
                // A partition whose segment comes out empty adds nothing to the OR.
                if (!string.IsNullOrEmpty(restrictedSegment))
                    queryBuilder.Condition(restrictedSegment);
            }

            queryBuilder.Pop();

            return queryBuilder.ToString();
        }

    }
}
