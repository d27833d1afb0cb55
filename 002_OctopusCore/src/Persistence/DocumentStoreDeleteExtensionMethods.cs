using Octopus.Core.RelationalStorage;
using Octopus.Data.Model;

namespace Octopus.Core.Persistence
{
    public static class DocumentStoreDeleteExtensionMethods
    {
        /// <summary>
        /// Deletes the documents with the given ids through the store's query executor, one delete
        /// by id each, in the unit of work the store belongs to; they are gone once it saves.
        /// </summary>
        public static async Task DeleteByIds<TDocument, TKey>(this IDocumentStore<TDocument, TKey> documentStore, IEnumerable<TKey> ids, CancellationToken cancellationToken)
            where TDocument : class, IId<TKey>
        {
            var queryExecutor = await documentStore.GetQueryExecutorAsync(cancellationToken);
            foreach (var id in ids)
                await queryExecutor.DeleteAsync<TDocument, TKey>(id, cancellationToken);
        }
    }
}
