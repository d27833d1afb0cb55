/*
 * Finds the documents that still refer to a document about to be deleted. Contributor classes
 * register relationship followers, each pairing a deleted type with a query for the documents that
 * point at it. FindReferences runs every follower whose deleted type matches the document and
 * gathers the hits into ReferencingDocument records. The follower list is shared state filled only
 * by RegisterRelationships or the Add methods, so those calls must come before FindReferences.
 * Lookups run as a user with all permissions across every space partition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Nevermore;
using Octopus.Data.Model;
using Octopus.Core.Persistence.Deletion;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;

namespace Octopus.Core.Persistence.Indexes
{
    public class DeletionDocumentUsageFinder : IDocumentUsageFinder, IHaveRelationships
    {
        readonly IRawRelationalStore relationalStore;
        /// <summary>
        /// Followers are only appended, never deduplicated, so registering the same assembly twice
        /// doubles every reported reference. Results come back in registration order.
        /// </summary>
        readonly List<IRelationshipFollower> relationships = new List<IRelationshipFollower>();

        public DeletionDocumentUsageFinder(IRawRelationalStore relationalStore)
        {
            this.relationalStore = relationalStore;
        }

        public void RegisterRelationships(Assembly assembly)
        {
            var contributorType = typeof(IContributeRelationships);
            // Every concrete class in the assembly that implements IContributeRelationships is
            // built with Activator.CreateInstance, which needs a public parameterless constructor.
            // The query is lazy and runs in the foreach below.
            var contributors = assembly.GetTypes()
                                       .Where(type => contributorType.IsAssignableFrom(type))
                                       .Where(type => type.IsClass && !type.IsAbstract)
                                       .Select(type => Activator.CreateInstance(type) as IContributeRelationships);
            foreach (var relationship in contributors)
                relationship.ContributeRelationships(this);
        }

        public IHaveRelationships AddRelationshipsUsingRelatedDocumentTable<TDeleted, TCascade>(RelationshipIdentifier identifier) where TDeleted : IId where TCascade : class, IDocument
        {
            // Cascade documents are those whose Id appears in RelatedDocument rows where Table is
            // the TCascade table name and RelatedDocumentId is the deleted id. The table name is
            // looked up inside the lambda, so the lookup happens on each search. This path has no
            // refine step.
            relationships.Add(new RelationshipBuilder<TDeleted, TCascade>(identifier, (deletedDoc, query) => query.Where("Id in (SELECT Id FROM RelatedDocument WHERE [Table] = @deletedTableName AND RelatedDocumentId = @deletedDocId)")
                                                                                                      .Parameter("deletedTableName", relationalStore.GetMappingFor<TCascade>().TableName)
                                                                                                      .Parameter("deletedDocId", deletedDoc.Id), null));
            // Returning the registry itself lets contributors chain several registrations in one
            // expression.
            return this;
        }

        /// <summary>
        /// The query narrows the SQL. The optional refine filter then runs in memory over the
        /// streamed rows and may drop some of them.
        /// </summary>
        public IHaveRelationships AddRelationship<TDeleted, TCascade>(RelationshipIdentifier identifier, Func<TDeleted, IQueryBuilder<TCascade>, IQueryBuilder<TCascade>> query, Func<TDeleted, IEnumerable<TCascade>, IEnumerable<TCascade>> refine = null) where TCascade : class, IDocument
        {
            relationships.Add(new RelationshipBuilder<TDeleted, TCascade>(identifier, query, refine));
            return this;
        }

        public List<ReferencingDocument> FindReferences<TDocument>(IOctopusQueryExecutor queryExecutor, TDocument document)
        {
            var referencingDocuments = new List<ReferencingDocument>();
            foreach (var usage in relationships)
            {
                // The check uses the runtime type, so a follower registered for a base type also
                // fires for derived documents. One document can match several followers, and each
                // adds its own entries.
                if (usage.FollowsFrom(document.GetType()))
                {
                    // We are running this search on every space
                    usage.FindUsages(queryExecutor.AsUserWithAllPermissions().ForSpaceContext(SpacePartitionsDefinition.AllPartitions()), document, referencingDocuments);
                }
            }

            return referencingDocuments;
        }

        /// <summary>
        /// Binds one deleted type to one cascade type, holding the SQL filter, the optional
        /// in-memory refine and the identifier reported with each hit.
        /// </summary>
        class RelationshipBuilder<TDeleted, TCascade> : IRelationshipFollower where TCascade : class, IDocument
        {
            readonly RelationshipIdentifier identifier;
            readonly Func<TDeleted, IQueryBuilder<TCascade>, IQueryBuilder<TCascade>> queryBuilder;
            readonly Func<TDeleted, IEnumerable<TCascade>, IEnumerable<TCascade>> refine;

            public RelationshipBuilder(RelationshipIdentifier identifier, Func<TDeleted, IQueryBuilder<TCascade>, IQueryBuilder<TCascade>> queryBuilder, Func<TDeleted, IEnumerable<TCascade>, IEnumerable<TCascade>> refine)
            {
                this.identifier = identifier;
                this.queryBuilder = queryBuilder;
                this.refine = refine;
            }

            public bool FollowsFrom(Type candidate)
            {
                // For example, TDeleted = Account is true for an Account or any subclass of it,
                // and false for an unrelated document type.
                return typeof(TDeleted).IsAssignableFrom(candidate);
            }

            public void FindUsages(IQueryExecutor queryExecutor, object from, List<ReferencingDocument> referencingDocuments)
            {
                // The object is cast to TDeleted, so callers must first confirm FollowsFrom, as
                // FindReferences does.
                var result = queryBuilder((TDeleted)from, queryExecutor.Query<TCascade>());
                IEnumerable<TCascade> documents;
                // Stream is lazy, so neither branch reads rows until the foreach enumerates them.
                if (refine != null)
                    documents = refine((TDeleted)from, result.Stream());
                else
                {
                    documents = result.Stream();
                }

                foreach (var document in documents)
                {
                    // Each matching document adds one entry, labelled with the identifier's string
                    // form so callers can tell which relationship produced it.
                    referencingDocuments.Add(new ReferencingDocument
                                             {
                                                 DocumentId = document.Id,
                                                 DocumentName = document.Name,
                                                 Document = document,
                                                 Relationship = identifier.ToString()
                                             });
                }
            }
        }
        
        /// <summary>
        /// A non-generic interface lets followers for different deleted and cascade type pairs
        /// share one list.
        /// </summary>
        interface IRelationshipFollower
        {
            bool FollowsFrom(Type candidate);
            void FindUsages(IQueryExecutor queryExecutor, object from, List<ReferencingDocument> referencingDocuments);
        }
    }
}
