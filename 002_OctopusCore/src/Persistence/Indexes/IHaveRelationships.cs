/*
 * Registers relationships between a document type TDeleted and the documents of type TCascade that
 * depend on it. Each method returns an IHaveRelationships, so registrations can be chained one
 * after another.
 */
using System;
using System.Collections.Generic;
using Nevermore;
using Octopus.Data.Model;
using Octopus.Core.Persistence.Deletion;

namespace Octopus.Core.Persistence.Indexes
{
    public interface IHaveRelationships
    {
        IHaveRelationships AddRelationshipsUsingRelatedDocumentTable<TDeleted, TCascade>(RelationshipIdentifier identifier) where TDeleted : IId where TCascade: class, IDocument;
        /// <summary>
        /// The query callback gets the TDeleted item and a query builder for TCascade, and returns
        /// the narrowed builder. The optional refine callback, null by default, then filters the
        /// loaded TCascade list in memory.
        /// </summary>
        IHaveRelationships AddRelationship<TDeleted, TCascade>(RelationshipIdentifier identifier, Func<TDeleted, IQueryBuilder<TCascade>, IQueryBuilder<TCascade>> query, Func<TDeleted, IEnumerable<TCascade>, IEnumerable<TCascade>> refine = null) where TCascade : class, IDocument;
    }
}
