/*
 * Counts individual tags, not tag sets, by running raw SQL over the JSON column of the TagSet
 * table. The count covers one space or all spaces, and the shared query builder adds a space
 * filter only when a space id is given.
 */
using Octopus.Core.Features.Spaces;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public class TagsCountCollector : ISpaceTelemetryCollector
    {
        readonly IDocumentStore<TagSet, string> tagSetDocumentStore;

        public TagsCountCollector(IDocumentStore<TagSet, string> tagSetDocumentStore)
        {
            this.tagSetDocumentStore = tagSetDocumentStore;
        }

        public string TelemetryKey => "tags";

        public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            var tagsCount = await GetTagsCount(cancellationToken, spaceId);
            return new KeyValuePair<string, object>(TelemetryKey, tagsCount);
        }

        /// <summary>
        /// A null spaceId means no WHERE clause, so the count spans every space.
        /// </summary>
        async Task<int> GetTagsCount(CancellationToken cancellationToken, SpaceId? spaceId = null)
        {
            // Cross apply with openjson over $.Tags gives one row per tag in each tag set's JSON,
            // so two sets holding 3 and 2 tags count as 5. A set with an empty Tags array adds no
            // rows.
            var query = "select count(*) from [TagSet] cross apply openjson([JSON], '$.Tags')";
            if (spaceId != null)
            {
                // Single quotes in the space id are doubled so the value stays inside the SQL
                // string literal it is embedded in.
                query += $" WHERE SpaceId = '{spaceId.ToString().Replace("'", "''")}'";
            }

            var dbExecutor = await tagSetDocumentStore.GetQueryExecutorAsync(cancellationToken);
            // The query executor comes from the tag set store, and the scalar result of count(*)
            // is read as an int.
            return await dbExecutor.DbContext.Database.ExecuteScalarAsync<int>(query, cancellationToken);
        }

        public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            var tagsCount = await GetTagsCount(cancellationToken);
            return new KeyValuePair<string, object>(TelemetryKey, tagsCount);
        }
    }
}
