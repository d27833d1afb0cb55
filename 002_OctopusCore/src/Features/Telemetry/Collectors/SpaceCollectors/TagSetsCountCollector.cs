/*
 * Builds the tag set telemetry for one space or for all space partitions as a dictionary of
 * counts. The total count under "tagsets" is always recorded. Only when the extended tag sets
 * toggle reports enabled does GetExtendedTagSetsTelemetry add one count per scope and one per type
 * to that same dictionary. Both entry points pass a store already narrowed to their partition, so
 * the helper counts only what that store's queries return.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.TagSets;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public class TagSetsCountCollector : ISpaceTelemetryCollectionCollector
    {
        readonly IReadOnlyDocumentStore<TagSet, string> tagSetsDocumentStore;
        readonly ExtendedTagSetsFeatureToggle extendedTagSetsFeatureToggle;

        public TagSetsCountCollector(IReadOnlyDocumentStore<TagSet, string> tagSetsDocumentStore,
            ExtendedTagSetsFeatureToggle extendedTagSetsFeatureToggle)
        {
            this.tagSetsDocumentStore = tagSetsDocumentStore;
            this.extendedTagSetsFeatureToggle = extendedTagSetsFeatureToggle;
        }

        /// <summary>
        /// Base key that every other key extends with a suffix; for example, the tenant scope count
        /// is reported as "tagsets.scope.tenant".
        /// </summary>
        public string TelemetryKey => "tagsets";
        public string TelemetryMultiSelectTypeKey => TelemetryKey + ".type.multi-select";
        public string TelemetrySingleSelectTypeKey => TelemetryKey + ".type.single-select";
        public string TelemetryFreeTextTypeKey => TelemetryKey + ".type.free-text";
        public string TelemetryTenantScopeKey => TelemetryKey + ".scope.tenant";
        public string TelemetryEnvironmentScopeKey => TelemetryKey + ".scope.environment";
        public string TelemetryProjectScopeKey => TelemetryKey + ".scope.project";
        public string TelemetryRunbookScopeKey => TelemetryKey + ".scope.runbook";
        public string TelemetryTargetScopeKey => TelemetryKey + ".scope.target";

        public async Task<Dictionary<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;

            // The total is taken before the toggle check, so it is reported whether or not the
            // extended counts are added.
            var tagSetsTelemetry = new Dictionary<string, object> { { TelemetryKey, tagSetsDocumentStore.ForSpace(spaceId).Query().Count() } };
            if (await extendedTagSetsFeatureToggle.IsEnabled(cancellationToken))
            {
                GetExtendedTagSetsTelemetry(tagSetsDocumentStore.ForSpace(spaceId), tagSetsTelemetry);
            }

            return tagSetsTelemetry;
        }

        public async Task<Dictionary<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;

            var tagSetsTelemetry = new Dictionary<string, object> { { TelemetryKey, tagSetsDocumentStore.ForAllSpacePartitions().Query().Count() } };
            if (await extendedTagSetsFeatureToggle.IsEnabled(cancellationToken))
            {
                GetExtendedTagSetsTelemetry(tagSetsDocumentStore.ForAllSpacePartitions(), tagSetsTelemetry);
            }

            return tagSetsTelemetry;
        }

        /// <summary>
        /// Adds eight entries with Dictionary.Add, which throws if a key already exists. It must
        /// therefore run once per dictionary, and the suffixed keys must stay distinct from each
        /// other and from the base key.
        /// </summary>
        void GetExtendedTagSetsTelemetry(IReadOnlyDocumentStore<TagSet, string> tagSets, Dictionary<string, object> tagSetsTelemetry)
        {
            var query = tagSets.Query();

            // Scope counts overlap: a tag set whose Scopes holds both Tenant and Project adds one
            // to the tenant count and one to the project count, so these five values can sum to
            // more than the total.
            var environmentScopedTagSets = query.Where(ts => ts.Scopes.Contains(TagSetScopes.Environment)).ToList();
            tagSetsTelemetry.Add(TelemetryEnvironmentScopeKey, environmentScopedTagSets.Count);

            var tenantScopedTagSets = query.Where(ts => ts.Scopes.Contains(TagSetScopes.Tenant)).ToList();
            tagSetsTelemetry.Add(TelemetryTenantScopeKey, tenantScopedTagSets.Count);

            var projectScopedTagSets = query.Where(ts => ts.Scopes.Contains(TagSetScopes.Project)).ToList();
            tagSetsTelemetry.Add(TelemetryProjectScopeKey, projectScopedTagSets.Count);

            var runbookScopedTagSets = query.Where(ts => ts.Scopes.Contains(TagSetScopes.Runbook)).ToList();
            tagSetsTelemetry.Add(TelemetryRunbookScopeKey, runbookScopedTagSets.Count);

            var targetScopedTagSets = query.Where(ts => ts.Scopes.Contains(TagSetScopes.Target)).ToList();
            tagSetsTelemetry.Add(TelemetryTargetScopeKey, targetScopedTagSets.Count);

            // Type counts compare the single Type value, so each tag set falls into at most one of
            // these three, and a tag set of any other type is counted in none of them.
            tagSetsTelemetry.Add(TelemetryMultiSelectTypeKey, query.Where(ts => ts.Type == TagSetTypes.MultiSelect).Count());
            tagSetsTelemetry.Add(TelemetrySingleSelectTypeKey, query.Where(ts => ts.Type == TagSetTypes.SingleSelect).Count());
            tagSetsTelemetry.Add(TelemetryFreeTextTypeKey, query.Where(ts => ts.Type == TagSetTypes.FreeText).Count());
        }
    }
}
