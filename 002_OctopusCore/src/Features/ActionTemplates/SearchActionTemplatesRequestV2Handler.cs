/*
 * Answers a search for step templates in a space by merging five sources into one list: step
 * package action handlers, built-in action definitions, installed action templates, community
 * library templates and process templates shared with the space. Handle first gathers the shared
 * process templates, which depend on licensing. SearchActionTemplates then loads the features
 * configuration once, passes it to the built-in and community lookups, and feeds the installed
 * list into the community query. When a type is given, the merged sequence is reduced to a single
 * match; otherwise it is returned whole. Each step records tracing tags on its own activity when a
 * listener is present.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using Octopus.Core.Features.ActionTemplates.Mappings;
using Octopus.Core.Model.Features;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Model.Projects;
using Octopus.Core.Orchestration;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.StepPackages;
using Octopus.Diagnostics.OpenTelemetry;
using Octopus.Diagnostics.OpenTelemetry.Extensions;
using Octopus.Versioning.Semver;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.ActionTemplates
{
    public partial class SearchActionTemplatesRequestV2Handler : IHandleRequest<SearchActionTemplatesRequestV2, SearchActionTemplatesResponseV2>
    {
        /// <summary>
        /// Definitions for every built-in action, filtered per request by the user-facing flag,
        /// obsolescence and feature toggles; the handler never modifies them.
        /// </summary>
        readonly IEnumerable<IDeploymentActionDefinition> builtinTemplateDefinitions;
        readonly IReadOnlyDocumentStore<FeaturesConfiguration, string> featuresConfigurationStore;
        readonly IReadOnlyDocumentStore<CommunityActionTemplate, string> communityActionTemplateStore;
        readonly IReadOnlyDocumentStore<ActionTemplate, string> actionTemplateStore;
        /// <summary>
        /// Orders only the combined step package and built-in entries; installed, community and
        /// process template entries keep the order their own queries produce.
        /// </summary>
        readonly IComparer<ActionTemplateSearchResource> stepComparer;
        readonly IStepPackageActionHandlerRegistry stepPackageActionHandlerRegistry;
        readonly ProcessTemplatesLicenseChecker processTemplatesLicenseChecker;
        readonly IReadOnlyDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> processTemplateVersionDocumentStore;
        readonly IReadOnlyDocumentStore<ProcessTemplateShare, ProcessTemplateShareId> processTemplateShareDocumentStore;

        /// <summary>
        /// Stores its dependencies without checks; all work happens per request, so the handler
        /// holds no state between calls.
        /// </summary>
        public SearchActionTemplatesRequestV2Handler(IEnumerable<IDeploymentActionDefinition> builtinTemplateDefinitions,
            IReadOnlyDocumentStore<FeaturesConfiguration, string> featuresConfigurationStore,
            IReadOnlyDocumentStore<CommunityActionTemplate, string> communityActionTemplateStore,
            IReadOnlyDocumentStore<ActionTemplate, string> actionTemplateStore,
            IComparer<ActionTemplateSearchResource> stepComparer,
            IStepPackageActionHandlerRegistry stepPackageActionHandlerRegistry,
            ProcessTemplatesLicenseChecker processTemplatesLicenseChecker,
            IReadOnlyDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> processTemplateVersionDocumentStore,
            IReadOnlyDocumentStore<ProcessTemplateShare, ProcessTemplateShareId> processTemplateShareDocumentStore)
        {
            this.builtinTemplateDefinitions = builtinTemplateDefinitions;
            this.featuresConfigurationStore = featuresConfigurationStore;
            this.communityActionTemplateStore = communityActionTemplateStore;
            this.actionTemplateStore = actionTemplateStore;
            this.stepComparer = stepComparer;
            this.stepPackageActionHandlerRegistry = stepPackageActionHandlerRegistry;
            this.processTemplatesLicenseChecker = processTemplatesLicenseChecker;
            this.processTemplateVersionDocumentStore = processTemplateVersionDocumentStore;
            this.processTemplateShareDocumentStore = processTemplateShareDocumentStore;
        }

        public async Task<SearchActionTemplatesResponseV2> Handle(SearchActionTemplatesRequestV2 request, CancellationToken cancellationToken)
        {
            // StartActivity returns null when nothing listens to the source, so every tag call
            // below uses the null-conditional operator.
            using var activity = ActivitySources.Default.StartActivity($"{nameof(SearchActionTemplatesRequestV2Handler)}.{nameof(Handle)}");
            activity?.SetTag(SemanticTags.Parameter("type"), request.Type);
            activity?.SetTag(SemanticTags.Parameter("space_id"), request.SpaceId.ToString());

            // SearchActionTemplates takes the process templates as a parameter, so the license and
            // share lookups run only on this path.
            var processTemplates = await GetPublishedAndSharedProcessTemplates(request.SpaceId, cancellationToken);
            return await SearchActionTemplates(request.Type, request.SpaceId, processTemplates, activity, cancellationToken);
        }

        internal async Task<SearchActionTemplatesResponseV2> SearchActionTemplates(
            string? type,
            SpaceId spaceId,
            List<ActionTemplateSearchResource> processTemplates,
            Activity? activity,
            CancellationToken cancellationToken)
        {
            // Loaded once and shared by the built-in and community lookups, so both judge feature
            // toggles from the same snapshot.
            var featuresConfiguration = await featuresConfigurationStore.GetAsync(FeaturesConfiguration.SingletonId, cancellationToken);

            var builtinTemplates = GetBuiltinActionTemplates(featuresConfiguration, spaceId);
            // Must complete before the community query, which receives this list.
            var installedActionTemplates = await GetInstalledActionTemplates(spaceId, cancellationToken);
            var communityActionTemplates = await GetCommunityActionTemplates(featuresConfiguration, installedActionTemplates, spaceId, cancellationToken);

            // Union keeps the first occurrence and drops later items that the type's default
            // equality calls equal, so earlier sources win. The sort is applied before the later
            // Unions, so step packages and built-ins are ordered together by stepComparer and the
            // other sources follow in their own order. The query is deferred and runs only at
            // FirstOrDefault or ToArray below.
            var searchActionTemplates = GetStepPackageActionHandlers()
                .Union(builtinTemplates)
                .OrderBy(d => d, stepComparer)
                .Union(installedActionTemplates)
                .Union(communityActionTemplates)
                .Union(processTemplates);

            ActionTemplateSearchResource[] result = Array.Empty<ActionTemplateSearchResource>();

            // With a type, the first match in merged order is returned; for example, if a built-in
            // and an installed template share a type, only the built-in comes back. No match
            // leaves the empty array, not null.
            if (type != null)
            {
                var actionTemplateSearchResource = searchActionTemplates
                    .FirstOrDefault(searchResource => searchResource.Type == type);

                if (actionTemplateSearchResource != null)
                {
                    result = new[] { actionTemplateSearchResource };
                }
            }
            else
            {
                // Without a type, the whole merged list is materialized.
                result = searchActionTemplates.ToArray();
            }

            activity?.SetTag(SemanticTags.Result("count"), result.Length);

            return new SearchActionTemplatesResponseV2(result);
        }

        async Task<List<ActionTemplateSearchResource>> GetPublishedAndSharedProcessTemplates(SpaceId spaceId, CancellationToken cancellationToken)
        {
            using var activity = ActivitySources.Default.StartActivity();
            activity?.SetTag(SemanticTags.Parameter("space_id"), spaceId.ToString());

            // Without the license, process templates are omitted rather than failing the whole
            // search.
            if (!processTemplatesLicenseChecker.CanUseProcessTemplates())
            {
                activity?.SetTag(SemanticTags.Result(), "Process templates not available in license");
                return new List<ActionTemplateSearchResource>();
            }

            var sharedTemplateSlugs = await processTemplateShareDocumentStore.GetSharedProcessTemplateSlugs(spaceId, cancellationToken);

            // Skips both version queries when nothing is shared with the space.
            if (sharedTemplateSlugs.Count == 0)
            {
                activity?.SetTag(SemanticTags.Result(), "No shared template slugs found");
                return new List<ActionTemplateSearchResource>();
            }

            // Two lookups run over the same slugs, one with preRelease false and one with
            // preRelease null. Their results are concatenated without removing overlaps, so a
            // template can appear once from each list.
            var latestStableVersions = await processTemplateVersionDocumentStore.GetLatestSharedVersions(sharedTemplateSlugs, cancellationToken, preRelease: false);
            var latestPrereleaseVersions = await processTemplateVersionDocumentStore.GetLatestSharedVersions(sharedTemplateSlugs, cancellationToken, preRelease: null);

            var processTemplates = latestStableVersions.Concat(latestPrereleaseVersions).ToArray();

            activity?.SetTag(SemanticTags.Result("count"), processTemplates.Length);
            // The mapping is skipped for an empty array, which returns a new empty list.
            return processTemplates.Length == 0 ? [] : processTemplates.MapToActionTemplateSearchResources(spaceId);
        }

        async Task<List<ActionTemplateSearchResource>> GetInstalledActionTemplates(SpaceId spaceId, CancellationToken cancellationToken)
        {
            using var activity = ActivitySources.Default.StartActivity();
            activity?.SetTag(SemanticTags.Parameter("space_id"), spaceId?.ToString());

            // A null space id widens the query to every space partition, with the given label;
            // otherwise the store is queried as is. Results are projected to search resources
            // through QueryReadModels, which also receives the community store, and are then
            // sorted by name.
            var results = (await (spaceId == null
                        ? actionTemplateStore.ApplyChecksToResultsOnly().ForAllSpacePartitions("Get installed action templates for all spaces")
                        : actionTemplateStore.ApplyChecksToResultsOnly())
                    .Query()
                    .QueryReadModels(communityActionTemplateStore, cancellationToken))
                .OrderBy(t => t.Name)
                .ToList();
            
            activity?.SetTag(SemanticTags.Result("count"), results.Count);
            return results;
        }

        async Task<List<ActionTemplateSearchResource>> GetCommunityActionTemplates(FeaturesConfiguration featuresConfiguration,
            List<ActionTemplateSearchResource> installedActionTemplates,
            SpaceId spaceId,
            CancellationToken cancellationToken)
        {
            using var activity = ActivitySources.Default.StartActivity();
            activity?.SetTag(SemanticTags.Parameter("space_id"), spaceId?.ToString());

            // The community library is left out when it is switched off.
            if (!featuresConfiguration.IsCommunityActionTemplatesEnabled)
            {
                activity?.SetTag(SemanticTags.Result(), "Community action templates are disabled");
                return new List<ActionTemplateSearchResource>();
            }

            // The installed list is handed to the query, which is why GetInstalledActionTemplates
            // runs before this in SearchActionTemplates.
            var results = await communityActionTemplateStore.Query()
                .QueryCommunityReadModels(installedActionTemplates, cancellationToken);

            activity?.SetTag(SemanticTags.Result("count"), results.Count);
            return results;
        }

        IReadOnlyList<ActionTemplateSearchResource> GetStepPackageActionHandlers()
        {
            using var activity = ActivitySources.Default.StartActivity();
            // Keeps only handlers meant for the picker, then picks the highest version per Id by
            // semantic version order. For versions 1.2.0 and 1.10.0 it picks 1.10.0, where a plain
            // string comparison would pick 1.2.0. Every version string goes through
            // SemVerFactory.Parse before comparison. Results are sorted by name before merging.
            var handlers = stepPackageActionHandlerRegistry.ActionHandlers
                .Where(d => d.ShowInStepTemplatePickerUI)
                .GroupBy(d => d.Id)
                .Select(d => d.MaxBy(a => SemVerFactory.Parse(a.Version)))
                .Select(handler => handler.ToActionTemplateSearchResource())
                .OrderBy(resource => resource.Name)
                .ToList();
            activity?.SetTag(SemanticTags.Result("count"), handlers.Count);
            return handlers;
        }

        IReadOnlyList<ActionTemplateSearchResource> GetBuiltinActionTemplates(FeaturesConfiguration featuresConfiguration, SpaceId spaceId)
        {
            using var activity = ActivitySources.Default.StartActivity();
            activity?.SetTag(SemanticTags.Parameter("space_id"), spaceId?.ToString());
            // A definition is listed only if it is user facing, its class is not obsolete and no
            // feature toggle hides its action type.
            var templates = builtinTemplateDefinitions
                                .Where(d => d.IsUserFacing && !IsObsolete(d) && !IsHiddenByFeatureConfiguration(d.ActionType, featuresConfiguration))
                                .Select(d => d.ToActionTemplateSearchResource(spaceId))
                                .ToList();
            activity?.SetTag(SemanticTags.Result("count"), templates.Count);
            return templates;
        }

        static bool IsHiddenByFeatureConfiguration(string? actionType, FeaturesConfiguration featuresConfiguration)
        {
            PropertyInfo property;
            // Action types with no toggling property are never hidden.
            if (!ActionFeatureProperties.TryGetValue(actionType!, out property!)) return false;

            // The property is read by reflection; any value other than a boolean, including null,
            // throws rather than guessing visibility.
            var result = property.GetValue(featuresConfiguration);
            var featureEnabled = result as bool?;
            if (!featureEnabled.HasValue) throw new InvalidOperationException("Value was null instead of a boolean");

            // A toggle set to false hides the action; true shows it.
            return !featureEnabled.Value;
        }

        /// <summary>
        /// Built once for the type from FeaturesConfiguration's public properties. Each property
        /// carrying TogglesActionAttribute, looked up without inheritance, maps that attribute's
        /// ActionType to the property. Two properties naming the same action type would make the
        /// Dictionary constructor throw an ArgumentException, failing the type's static
        /// initialization.
        /// </summary>
        static readonly IDictionary<string, PropertyInfo> ActionFeatureProperties = new Dictionary<string, PropertyInfo>(typeof(FeaturesConfiguration)
            .GetProperties()
            .SelectMany(featureProperty => featureProperty.GetCustomAttributes(false), (featureProperty, attribute) => new { featureProperty, attribute })
            .Select(a => new { a.featureProperty, togglesActionAttribute = a.attribute as TogglesActionAttribute })
            .Where(a => a.togglesActionAttribute is not null)
            .Select(a => new KeyValuePair<string, PropertyInfo>(a.togglesActionAttribute!.ActionType, a.featureProperty)));

        static bool IsObsolete(IDeploymentActionDefinition deploymentActionDefinition)
        {
            var actionType = deploymentActionDefinition.GetType();
            // Checked on the runtime type of the definition, so either the attribute or the exact
            // class name ObsoleteActionDefinition on the concrete definition class marks it
            // obsolete.
            return actionType.IsDecoratedWith<ObsoleteAttribute>() ||
                   actionType.Name == "ObsoleteActionDefinition";
        }
    }
}
