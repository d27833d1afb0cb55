/*
 * Caches, per model Id, the data that the supplied getter extracts from a model, so the values a
 * document held before a change can be looked up later. KeepUnmodifiedDataFor records the data
 * from a model already in hand. GetUnmodifiedDataFor returns the cached entry, or on a miss loads
 * the model through the query executor and caches its data first.
 */
using System.Collections.Generic;
using Nevermore;
using Octopus.Data.Model;

namespace CalvaDor.Web.Infrastructure.Security.DocumentRestrictions
{
    public class RestrictionDataModificationStore<TModel, TUnmodifiedData, TUnmodifiedDataFetcher> 
        where TModel : class, IId
        where TUnmodifiedDataFetcher : IRestrictionDataGetter<TModel, TUnmodifiedData>
    {
        private readonly TUnmodifiedDataFetcher unmodifiedDataFetcher;
        /// <summary>
        /// Keyed by model Id; a second capture for the same Id replaces the earlier entry.
        /// </summary>
        private readonly Dictionary<string, TUnmodifiedData> unmodifiedDataLookup = new Dictionary<string, TUnmodifiedData>();

        public RestrictionDataModificationStore(TUnmodifiedDataFetcher unmodifiedDataFetcher)
        {
            this.unmodifiedDataFetcher = unmodifiedDataFetcher;
        }
        
        public void KeepUnmodifiedDataFor(TModel model)
        {
            unmodifiedDataLookup[model.Id] = unmodifiedDataFetcher.FetchData(model);
        }
        
        public TUnmodifiedData GetUnmodifiedDataFor(string modelId, IQueryExecutor queryExecutor)
        {
            if (!unmodifiedDataLookup.ContainsKey(modelId))
            {
                var model = queryExecutor.LoadRequired<TModel>(modelId);
                KeepUnmodifiedDataFor(model);
            }

            return unmodifiedDataLookup[modelId];
        }
    }
}
