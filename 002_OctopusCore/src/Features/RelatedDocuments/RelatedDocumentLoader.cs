/*
 * Loads documents of one model type that are linked to other entities through rows in a shared
 * related-document store. Each public entry point turns its input (related entities, their ids, a
 * tag id or a custom field value id) into string keys. It then runs a two-step query: first it
 * selects related-document rows for the model's table whose RelatedDocumentId is among those keys,
 * then it fetches model documents whose id appears in that result. Documents whose ids end in
 * "-DEFAULT" are excluded, and the custom field variant projects each match through a
 * caller-supplied selector.
 */
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Extensions;
using Octopus.Core.Model.RelatedDocuments;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Data.Model;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.RelatedDocuments;

public class RelatedDocumentLoader(IReadOnlyDocumentStore<RelatedDocument, string> relatedDocumentStore)
    : IRelatedDocumentLoader
{
    /// <summary>
    /// Each related entity's Id is converted to a string and null ids are dropped, so an
    /// unsupported id type throws ArgumentException before any query runs.
    /// </summary>
    public async Task<IReadOnlyList<TModel>> Load<TModel, TModelId, TRelatedTo, TRelatedToId>(IReadOnlyDocumentStore<TModel, TModelId> documentStore, IReadOnlyList<TRelatedTo> relatedTo, CancellationToken cancellationToken)
        where TModel : class, IId<TModelId>
        where TModelId : class
        where TRelatedTo : class, IId<TRelatedToId>
        where TRelatedToId : class
    {
        // Empty input returns an empty list without querying either store.
        if (relatedTo.None())
            return new List<TModel>();

        var ids = relatedTo.Select(v => ConvertFromDatabaseKeyTypeToString(v.Id)).WhereNotNull().ToArray();
        return await ExecuteQuery<TModel, TModelId, TRelatedTo, TRelatedToId>(documentStore, ids, cancellationToken);
    }
    
    /// <summary>
    /// Takes the related ids directly; conversion, null dropping and the query are the same as in
    /// the entity overload.
    /// </summary>
    public async Task<IReadOnlyList<TModel>> Load<TModel, TModelId, TRelatedTo, TRelatedToId>(IReadOnlyDocumentStore<TModel, TModelId> documentStore, IReadOnlyList<TRelatedToId> relatedToIds, CancellationToken cancellationToken)
        where TModel : class, IId<TModelId>
        where TModelId : class
        where TRelatedTo : class, IId<TRelatedToId>
        where TRelatedToId : class
    {
        if (relatedToIds.None())
        {
            return new List<TModel>();
        }
        
        var ids = relatedToIds.Select(ConvertFromDatabaseKeyTypeToString).WhereNotNull().ToArray();
        return await ExecuteQuery<TModel, TModelId, TRelatedTo, TRelatedToId>(documentStore, ids, cancellationToken);
    }

    public async Task<IReadOnlyList<TModel>> LoadDocumentsRelatedToTag<TModel, TModelId>(IReadOnlyDocumentStore<TModel, TModelId> documentStore, string tagId, CancellationToken cancellationToken)
        where TModel : class, IId<TModelId>
        where TModelId : class
    {
        // The results are de-duplicated by the string form of each id before they are returned.
        return (await ExecuteQuery<TModel, TModelId, TagSet, string>(documentStore, new[] { tagId }, cancellationToken))
            .DistinctBy(d => d.Id.ToString())
            .ToList();
    }

    public async Task<IReadOnlyList<TResult>> LoadDocumentsRelatedToCustomField<TModel, TModelId, TResult>(IReadOnlyDocumentStore<TModel, TModelId> documentStore, string customFieldValueId, System.Linq.Expressions.Expression<Func<TModel, TResult>> selector, CancellationToken cancellationToken)
        where TModel : class, IId<TModelId>
        where TModelId : class
    {
        // The single custom field value id is the only key, and only the projected values come
        // back, with no de-duplication step.
        return await ExecuteQueryWithProjection<TModel, TModelId, Octopus.Core.Model.CustomFields.CustomField, CalvaDor.MessageContracts.Features.CustomFields.CustomFieldId, TResult>(documentStore, new[] { customFieldValueId }, selector, cancellationToken);
    }

    /// <summary>
    /// Produces the string form stored in RelatedDocumentId. Strings pass through unchanged, string
    /// tiny types yield their Value, and variable set and deployment settings identifiers use their
    /// legacy string ids. Null maps to null so callers can drop it, and any other type throws.
    /// </summary>
    private string? ConvertFromDatabaseKeyTypeToString<TKey>(TKey? value)
    {
        return value switch
        {
            null => null,
            string s => s,
            TinyType<string> t => t.Value,
            VariableSetIdentifier v => v.ToLegacyStringId(),
            DeploymentSettingsIdentifier deploymentSettings => deploymentSettings.ToLegacyStringId(),
            _ => throw new ArgumentException($"Unable to convert '{typeof(TKey).Name}' value '{value}' to a string"),
        };
    }

    async Task<IReadOnlyList<TModel>> ExecuteQuery<TModel, TModelId, TRelatedModel, TRelatedModelId>(IReadOnlyDocumentStore<TModel, TModelId> documentStore, IEnumerable<string> ids, CancellationToken cancellationToken)
        where TModel : class, IId<TModelId>
        where TModelId : class
        where TRelatedModel : class, IId<TRelatedModelId>
        where TRelatedModelId : class
    {
        // Filtering on the model's table name ignores rows that link other document types to the
        // same key.
        var results = relatedDocumentStore.Query()
            .Where(r => r.Table == TableName.For(typeof(TModel)) && ids.Contains(r.RelatedDocumentId))
            .Select(r => r.Id);

        // Ids are compared as strings because related-document rows hold string ids while TModelId
        // may be a typed id.
        return await documentStore.Query()
            .Where(d => results.Contains(d.Id.ToString()))
            .WhereNotMatching(d => d.Id!, pattern => pattern.EndsWith("-DEFAULT"))
            .ToListAsync(cancellationToken);
    }

    async Task<IReadOnlyList<TResult>> ExecuteQueryWithProjection<TModel, TModelId, TRelatedModel, TRelatedModelId, TResult>(
        IReadOnlyDocumentStore<TModel, TModelId> documentStore,
        IEnumerable<string> ids,
        System.Linq.Expressions.Expression<Func<TModel, TResult>> selector,
        CancellationToken cancellationToken)
        where TModel : class, IId<TModelId>
        where TModelId : class
        where TRelatedModel : class, IId<TRelatedModelId>
        where TRelatedModelId : class
    {
        // This is the same two-step lookup as ExecuteQuery, with the selector applied only after
        // the "-DEFAULT" filter.
        var results = relatedDocumentStore.Query()
            .Where(r => r.Table == TableName.For(typeof(TModel)) && ids.Contains(r.RelatedDocumentId))
            .Select(r => r.Id);

        return await documentStore.Query()
            .Where(d => results.Contains(d.Id!.ToString()!))
            .WhereNotMatching(d => d.Id!, pattern => pattern.EndsWith("-DEFAULT"))
            .Select(selector)
            .ToListAsync(cancellationToken);
    }
}
