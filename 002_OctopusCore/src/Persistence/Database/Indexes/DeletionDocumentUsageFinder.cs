/*
 * Keeps a list of rules that say, for a type of document being deleted, which other stored
 * documents point at it, and runs those rules to collect the referencing documents. Contributor
 * classes found by reflection add rules through the chaining IHaveRelationships methods. Each rule
 * becomes a RelationshipBuilder that holds a query provider and an optional refine step, which
 * filters in memory. FindReferences selects every rule whose deleted type is assignable from the
 * document's runtime type. It runs each selected rule through an executor with elevated
 * permissions and space scoping, and appends all hits to one list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Octopus.Core.Model;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Persistence.Database.Deletion;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using Octopus.Data.Model;
using Octopus.Diagnostics.OpenTelemetry;

namespace Octopus.Core.Persistence.Database.Indexes
{
    /// <summary>
    /// Registration surface for the rules: each method returns the object it was called on so
    /// contributors can chain calls, and the default members supply string as the key type.
    /// </summary>
    public interface IHaveRelationships
    {
        /// <summary>
        /// String-keyed shortcut; the forwarding call compiles only because the IDocument
        /// constraint satisfies IId&lt;string&gt;.
        /// </summary>
        IHaveRelationships AddRelationship<TDeleted, TCascade>(
            RelationshipIdentifier identifier,
            RefineBeforeEnumeration<TDeleted, TCascade> query,
            RefineAfterEnumeration<TDeleted, TCascade>? refine = null)
            where TCascade : class, IDocument
        {
            return AddRelationship<TDeleted, TCascade, string>(identifier, query, refine);
        }

        /// <summary>
        /// The query narrows the full TCascade query before anything is loaded; refine, when given,
        /// filters the loaded list afterwards.
        /// </summary>
        IHaveRelationships AddRelationship<TDeleted, TCascade, TCascadeKey>(
            RelationshipIdentifier identifier,
            RefineBeforeEnumeration<TDeleted, TCascade> query,
            RefineAfterEnumeration<TDeleted, TCascade>? refine = null)
            where TCascade : class, IId<TCascadeKey>;
        
        /// <summary>
        /// Builds the related-document query from SQL produced for each deleted document instead of
        /// from a LINQ refinement.
        /// </summary>
        IHaveRelationships AddRelationshipFromSql<TDeleted, TCascade, TCascadeKey>(
            RelationshipIdentifier identifier,
            Func<TDeleted, FormattableString> query,
            RefineAfterEnumeration<TDeleted, TCascade>? refine = null)
            where TCascade : class, IId<TCascadeKey>;

        IHaveRelationships AddRelationshipFromSql<TDeleted, TCascade>(
            RelationshipIdentifier identifier,
            Func<TDeleted, FormattableString> query,
            RefineAfterEnumeration<TDeleted, TCascade>? refine = null)
            where TCascade : class, IId<string>
        {
            return AddRelationshipFromSql<TDeleted, TCascade, string>(identifier, query, refine);
        }

        /// <summary>
        /// Takes no query: matches come from the related-documents usage lookup, which needs the
        /// deleted document's Id, hence the IId constraint.
        /// </summary>
        IHaveRelationships AddRelationshipsUsingRelatedDocumentTable<TDeleted, TCascade, TCascadeKey>(
            RelationshipIdentifier identifier,
            RefineAfterEnumeration<TDeleted, TCascade>? refine = null)
            where TDeleted : IId
            where TCascade : class, IId<TCascadeKey>
            where TCascadeKey : class;

        /// <summary>
        /// Like the method above, but each match is projected to TProjection inside the query, and
        /// refine sees the projections.
        /// </summary>
        IHaveRelationships AddRelationshipsUsingRelatedDocumentTableWithProjection<TDeleted, TCascade, TCascadeKey, TProjection>(
            RelationshipIdentifier identifier,
            Expression<Func<TCascade, TProjection>> projection,
            RefineAfterEnumeration<TDeleted, TProjection>? refine = null)
            where TDeleted : IId
            where TCascade : class, IId<TCascadeKey>
            where TCascadeKey : class where TProjection : class, IUsageResult<TCascadeKey>;

        /// <summary>
        /// Caller-supplied query plus projection; the projection type stands in as the cascade
        /// type, so it must carry the cascade key through IUsageResult.
        /// </summary>
        IHaveRelationships AddRelationshipWithProjection<TDeleted, TCascade, TCascadeKey, TProjection>(
            RelationshipIdentifier identifier,
            RefineBeforeEnumeration<TDeleted, TCascade> query,
            Expression<Func<TCascade, TProjection>> projection,
            RefineAfterEnumeration<TDeleted, TProjection>? refine = null)
            where TDeleted : IId
            where TCascade : class, IId<TCascadeKey>
            where TCascadeKey : class where TProjection : class, IUsageResult<TCascadeKey>;
        
    }
    
    public class DeletionDocumentUsageFinder : IDocumentUsageFinder, IHaveRelationships
    {
        /// <summary>
        /// Every registered rule in registration order; FindReferences runs the matching ones in
        /// this same order.
        /// </summary>
        readonly List<IRelationshipFollower> relationships;
        readonly ITableNameProvider tableNameProvider;

        public DeletionDocumentUsageFinder(ITableNameProvider tableNameProvider)
        {
            relationships = [];
            this.tableNameProvider = tableNameProvider;
        }

        /// <summary>
        /// Creates an instance of each concrete class in the assembly that implements
        /// IContributeRelationships, using its parameterless constructor, and lets it add its
        /// rules. A contributor without such a constructor makes Activator.CreateInstance throw.
        /// Scanning the same assembly twice registers every rule twice, so each referencing
        /// document would then be reported twice.
        /// </summary>
        public void RegisterRelationships(Assembly assembly)
        {
            foreach (var type in assembly.GetTypes()
                                         .Where(type => typeof(IContributeRelationships).IsAssignableFrom(type))
                                         .Where(type => type.IsClass && !type.IsAbstract))
            {
                ((IContributeRelationships)Activator.CreateInstance(type)!).ContributeRelationships(this);
            }
        }

        public IHaveRelationships AddRelationshipsUsingRelatedDocumentTable<TDeleted, TCascade, TCascadeKey>(RelationshipIdentifier identifier,
            RefineAfterEnumeration<TDeleted, TCascade>? refine = null)
            where TDeleted : IId
            where TCascade : class, IId<TCascadeKey>
            where TCascadeKey : class
        {
            // Passes a builder method rather than a finished query, because the usage lookup needs
            // the executor, which is known only when the rule runs.
            return AddRelationship<TDeleted, TCascade, TCascadeKey>(
                identifier,
                new QueryRelatedDocuments<TDeleted, TCascade>(RefineByRelatedDocuments<TDeleted, TCascade, TCascadeKey>),
                refine);
        }

        public IHaveRelationships AddRelationshipsUsingRelatedDocumentTableWithProjection<TDeleted, TCascade, TCascadeKey, TProjection>(
            RelationshipIdentifier identifier,
            Expression<Func<TCascade, TProjection>> projection,
            RefineAfterEnumeration<TDeleted, TProjection>? refine)
            where TDeleted : IId
            where TCascade : class, IId<TCascadeKey>
            where TCascadeKey : class
            where TProjection : class, IUsageResult<TCascadeKey>
        {
            // The inner provider selects related TCascade documents and the decorator projects
            // them, so the rule is registered with TProjection as its cascade type.
            return AddRelationship<TDeleted, TProjection, TCascadeKey>(
                identifier,
                new QueryRelatedDocumentsProjectionDecorator<TDeleted, TCascade, TProjection>(
                    new QueryRelatedDocuments<TDeleted, TCascade>(RefineByRelatedDocuments<TDeleted, TCascade, TCascadeKey>),
                    projection
                ),
                refine);
        }

        /// <summary>
        /// Returns a refinement that keeps only cascade documents whose Id is among the ids
        /// DeletionUsageFinder reports for the deleted document, using the same executor as the
        /// outer query. For example, if the lookup for an account yields two target ids, the target
        /// query is narrowed to those two rows.
        /// </summary>
        RefineBeforeEnumeration<TDeleted, TCascade> RefineByRelatedDocuments<TDeleted, TCascade, TCascadeKey>(IOctopusQueryExecutor queryExecutor)
            where TDeleted : IId
            where TCascade : class, IId<TCascadeKey>
        {
            return (from, query) => query.Where(related => new DeletionUsageFinder(tableNameProvider).FindUsages<TDeleted>(queryExecutor, from).Contains(related.Id!));
        }

        public IHaveRelationships AddRelationshipWithProjection<TDeleted, TCascade, TCascadeKey, TProjection>(
            RelationshipIdentifier identifier,
            RefineBeforeEnumeration<TDeleted, TCascade> query,
            Expression<Func<TCascade, TProjection>> projection,
            RefineAfterEnumeration<TDeleted, TProjection>? refine)
            where TDeleted : IId
            where TCascade : class, IId<TCascadeKey>
            where TCascadeKey : class
            where TProjection : class, IUsageResult<TCascadeKey>
        {
            // Wraps the fixed query in a builder that ignores the executor, so this path shares
            // the decorator with the related-document variant.
            return AddRelationship<TDeleted, TProjection, TCascadeKey>(
                identifier,
                new QueryRelatedDocumentsProjectionDecorator<TDeleted, TCascade, TProjection>(
                    new QueryRelatedDocuments<TDeleted, TCascade>(_ => query),
                    projection
                ),
                refine);
        }

        /// <summary>
        /// The refinement here is fixed at registration and does not depend on the executor the
        /// rule later runs with.
        /// </summary>
        public IHaveRelationships AddRelationship<TDeleted, TCascade, TCascadeKey>(
            RelationshipIdentifier identifier,
            RefineBeforeEnumeration<TDeleted, TCascade> query,
            RefineAfterEnumeration<TDeleted, TCascade>? refine = null)
            where TCascade : class, IId<TCascadeKey>
        {
            return AddRelationship<TDeleted, TCascade, TCascadeKey>(
                identifier,
                new QueryRelatedDocuments<TDeleted, TCascade>(_ => query),
                refine);
        }
        
        public IHaveRelationships AddRelationshipFromSql<TDeleted, TCascade, TCascadeKey>(
            RelationshipIdentifier identifier,
            Func<TDeleted, FormattableString> query,
            RefineAfterEnumeration<TDeleted, TCascade>? refine = null)
            where TCascade : class, IId<TCascadeKey>
        {
            return AddRelationship<TDeleted, TCascade, TCascadeKey>(
                identifier,
                new QuerySqlForRelatedDocuments<TDeleted, TCascade>(query),
                refine);
        }
        
        /// <summary>
        /// Every registration path ends here: one RelationshipBuilder per call, appended without
        /// checking whether the identifier is already present.
        /// </summary>
        IHaveRelationships AddRelationship<TDeleted, TCascade, TCascadeKey>(
            RelationshipIdentifier identifier,
            IQueryRelatedDocuments<TDeleted, TCascade> queryProvider,
            RefineAfterEnumeration<TDeleted, TCascade>? refine = null)
            where TCascade : class, IId<TCascadeKey>
        {
            relationships.Add(new RelationshipBuilder<TDeleted, TCascade, TCascadeKey>(
                identifier,
                queryProvider,
                refine));

            // Returning the finder itself is what lets chained calls in a contributor all add to
            // this same list.
            return this;
        }

        /// <summary>
        /// Matches on the runtime type rather than TDocument, so rules registered for a base type
        /// or an interface also fire for derived documents. All matches go into a single list,
        /// which is returned empty when no rule applies.
        /// </summary>
        public List<IReferencingDocument> FindReferences<TDocument, TKey>(IOctopusQueryExecutor queryExecutor, TDocument document) where TDocument : IId<TKey>
        {
            var documentType = document.GetType();
            // StartActivity returns null when nothing is listening, which is why the tags below
            // use null-conditional calls.
            using var activity = ActivitySources.Default.StartActivity($"FindReferences {documentType.Name}", ActivityKind.Internal);
            activity?.SetTag("document.type", documentType.Name);
            activity?.SetTag("document.id", document.Id.ToString());

            var referencingDocuments = new List<IReferencingDocument>();
            foreach (var relationship in relationships.Where(r => r.FollowsFrom(documentType)))
            {
                // Switches the executor to the permission and space settings chosen by
                // ForSpaceContext before this rule queries.
                queryExecutor = ForSpaceContext(queryExecutor, document!);                

                relationship.FindUsages(queryExecutor, document, referencingDocuments);
            }
            
            activity?.SetTag("document.referencing_documents.count", referencingDocuments.Count);

            return referencingDocuments;
        }

        /// <summary>
        /// Always grants all permissions with checks applied only to results. It then narrows to
        /// the document's own space when SpaceId is set, and otherwise opens all space partitions,
        /// which covers documents without a space or with a null SpaceId.
        /// </summary>
        static IOctopusQueryExecutor ForSpaceContext(IOctopusQueryExecutor queryExecutor, object document)
        {
            var authenticatedQueryExecutor = queryExecutor
                .AsUserWithAllPermissions()
                .ApplyChecksToResultsOnly();

            if (document is IMayHaveSpace space && space.SpaceId != null)
            {
                return authenticatedQueryExecutor.ForSpace(space.SpaceId);
            }

            return authenticatedQueryExecutor.ForSpaceContext(SpacePartitionsDefinition.AllPartitions());
        }

        /// <summary>
        /// Runs a LINQ rule: it starts from all TCascade rows visible to the executor and gives
        /// both the executor and the deleted document to the builder, which returns the narrowed
        /// query; nothing is enumerated here.
        /// </summary>
        class QueryRelatedDocuments<TDeleted, TCascade> : IQueryRelatedDocuments<TDeleted, TCascade>
            where TCascade : class, ICanBePersisted
        {
            readonly Func<IOctopusQueryExecutor, RefineBeforeEnumeration<TDeleted, TCascade>> queryBuilder;

            public QueryRelatedDocuments(Func<IOctopusQueryExecutor, RefineBeforeEnumeration<TDeleted, TCascade>> queryBuilder)
            {
                this.queryBuilder = queryBuilder;
            }

            public IQueryable<TCascade> Query(IOctopusQueryExecutor queryExecutor, TDeleted from)
            {
                var query = queryExecutor.Query<TCascade>();

                query = queryBuilder(queryExecutor)(from, query);

                return query;
            }
        }
        
        /// <summary>
        /// Runs a SQL rule; the FormattableString keeps its interpolated values separate from the
        /// format text when it is handed to QueryFromSql.
        /// </summary>
        class QuerySqlForRelatedDocuments<TDeleted, TCascade> : IQueryRelatedDocuments<TDeleted, TCascade>
            where TCascade : class, ICanBePersisted
        {
            readonly Func<TDeleted, FormattableString> query;

            public QuerySqlForRelatedDocuments(Func<TDeleted, FormattableString> query)
            {
                this.query = query;
            }

            public IQueryable<TCascade> Query(IOctopusQueryExecutor queryExecutor, TDeleted from)
            {
                var formattableString = query(from);
                return queryExecutor.QueryFromSql<TCascade>(formattableString);
            }
        }

        /// <summary>
        /// Turns a provider of TCascade into a provider of TProjection by appending Select, so the
        /// projection becomes part of the query before it is enumerated.
        /// </summary>
        class QueryRelatedDocumentsProjectionDecorator<TDeleted, TCascade, TProjection> : IQueryRelatedDocuments<TDeleted, TProjection>
        {
            readonly IQueryRelatedDocuments<TDeleted, TCascade> innerProvider;
            readonly Expression<Func<TCascade, TProjection>> projection;

            public QueryRelatedDocumentsProjectionDecorator(IQueryRelatedDocuments<TDeleted, TCascade> innerProvider, Expression<Func<TCascade, TProjection>> projection)
            {
                this.innerProvider = innerProvider;
                this.projection = projection;
            }

            public IQueryable<TProjection> Query(IOctopusQueryExecutor queryExecutor, TDeleted from)
            {
                return innerProvider.Query(queryExecutor, from).Select(projection);
            }
        }

        /// <summary>
        /// Contravariant in the deleted type and covariant in the result type, so providers can be
        /// reused across related generic arguments.
        /// </summary>
        interface IQueryRelatedDocuments<in TDeleted, out TCascade>
        {
            IQueryable<TCascade> Query(IOctopusQueryExecutor queryExecutor, TDeleted document);
        }
        /// <summary>
        /// Non-generic view of a rule, so rules with different generic arguments can share one
        /// list.
        /// </summary>
        interface IRelationshipFollower
        {
            bool FollowsFrom(Type candidate);
            void FindUsages(IOctopusQueryExecutor queryExecutor, object from, List<IReferencingDocument> referencingDocuments);
        }

        /// <summary>
        /// Holds one registered rule and runs it against a document.
        /// </summary>
        class RelationshipBuilder<TDeleted, TCascade, TCascadeKey>: IRelationshipFollower
            where TCascade : class, IId<TCascadeKey>
        {
            readonly RelationshipIdentifier identifier;
            readonly IQueryRelatedDocuments<TDeleted, TCascade> queryProvider;
            readonly RefineAfterEnumeration<TDeleted, TCascade>? refine;

            public RelationshipBuilder(RelationshipIdentifier identifier, IQueryRelatedDocuments<TDeleted, TCascade> queryProvider)
            {
                this.identifier = identifier;
                this.queryProvider = queryProvider;
            }

            public RelationshipBuilder(RelationshipIdentifier identifier, IQueryRelatedDocuments<TDeleted, TCascade> queryProvider, RefineAfterEnumeration<TDeleted, TCascade>? refine)
                : this(identifier, queryProvider)
            {
                this.refine = refine;
            }

            public bool FollowsFrom(Type candidate)
            {
                // True for TDeleted itself and for any type that derives from it or implements it.
                return typeof(TDeleted).IsAssignableFrom(candidate);
            }

            public void FindUsages(IOctopusQueryExecutor queryExecutor, object from, List<IReferencingDocument> referencingDocuments)
            {
                using var activity = ActivitySources.Default.StartActivity(
                    $"FindUsages {identifier}",
                    ActivityKind.Internal);
                activity?.SetTag("relationship.from.type", from.GetType().Name);

                // For documents routed here by FindReferences the cast holds, because FollowsFrom
                // has already checked the runtime type.
                var query = queryProvider.Query(queryExecutor, (TDeleted)from);
                // Loads the query results first, then refine filters them in memory. The final
                // ToList gives a concrete list to iterate and count, and without refine every row
                // the query returns is reported.
                var referencingObjects = (refine == null ? query.ToList() : refine((TDeleted)from, query.ToList())).ToList();
                foreach (var referencingObject in referencingObjects)
                {
                    // The display name is the document's Name when it implements INamed, otherwise
                    // its Id as text.
                    var name = referencingObject is INamed named ? named.Name : referencingObject.Id.ToString()!;
                    // Appends to the caller's list so that hits from all matching rules collect in
                    // one place; the identifier's string form records which rule found each hit.
                    referencingDocuments.Add(
                        new ReferencingDocument<TCascadeKey>(referencingObject.Id!, name, identifier.ToString(), referencingObject));
                }

                activity?.SetTag("relationship.to.count", referencingObjects.Count);
            }
        }
    }
}
