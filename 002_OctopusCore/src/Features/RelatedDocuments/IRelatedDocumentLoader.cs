/*
 * Declares async loaders that read, from a document store, the documents related to given
 * documents, given ids, a tag or a custom field value. Every member is generic over a model and
 * its id type, both constrained to reference types, and each model must implement IId of its id
 * type.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Persistence;
using Octopus.Data.Model;

namespace Octopus.Core.Features.RelatedDocuments
{
    public interface IRelatedDocumentLoader
    {
        /// <summary>
        /// TRelatedToId appears only in constraints, and C# does not infer type arguments from
        /// constraints, so callers must supply all four type arguments explicitly.
        /// </summary>
        Task<IReadOnlyList<TModel>> Load<TModel, TModelId, TRelatedTo, TRelatedToId>(IReadOnlyDocumentStore<TModel, TModelId> documentStore, IReadOnlyList<TRelatedTo> relatedTo, CancellationToken cancellationToken) where TModel : class, IId<TModelId> where TModelId : class where TRelatedTo : class, IId<TRelatedToId> where TRelatedToId : class;
        /// <summary>
        /// Here TRelatedTo appears only in constraints, so the same explicit type arguments are
        /// required.
        /// </summary>
        Task<IReadOnlyList<TModel>> Load<TModel, TModelId, TRelatedTo, TRelatedToId>(IReadOnlyDocumentStore<TModel, TModelId> documentStore, IReadOnlyList<TRelatedToId> relatedToIds, CancellationToken cancellationToken) where TModel : class, IId<TModelId> where TModelId : class where TRelatedTo : class, IId<TRelatedToId> where TRelatedToId : class;
        Task<IReadOnlyList<TModel>> LoadDocumentsRelatedToTag<TModel, TModelId>(IReadOnlyDocumentStore<TModel, TModelId> documentStore, string tagId, CancellationToken cancellationToken) where TModel : class, IId<TModelId> where TModelId : class;
        /// <summary>
        /// Loads the documents linked to one custom field value, projected by the selector.
        /// </summary>
        Task<IReadOnlyList<TResult>> LoadDocumentsRelatedToCustomField<TModel, TModelId, TResult>(IReadOnlyDocumentStore<TModel, TModelId> documentStore, string customFieldValueId, System.Linq.Expressions.Expression<Func<TModel, TResult>> selector, CancellationToken cancellationToken) where TModel : class, IId<TModelId> where TModelId : class;
    }
}
