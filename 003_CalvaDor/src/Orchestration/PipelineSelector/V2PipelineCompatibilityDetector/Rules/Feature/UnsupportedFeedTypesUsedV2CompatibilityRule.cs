/*
 * Flags a deployment process that uses package feed types the V2 pipeline does not support. It
 * loads the process for a server task and passes it, together with the feed store, to
 * CheckForIncompatibilityReason, which performs the feed check.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Features.ServerTasks.ExecutionsV2Compatibility;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Packages;
using Octopus.Core.Persistence;
using CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Feature
{
    public partial class UnsupportedFeedTypesUsedV2CompatibilityRule : IV2PipelineCompatibilityRule
    {
        readonly ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider;
        /// <summary>
        /// Kept only to pass into the feed check, which reads feed documents from it.
        /// </summary>
        readonly IReadOnlyDocumentStore<Feed, string> feedDocumentStore;
        static readonly FeedType[] CompatibleFeedTypes;

        public UnsupportedFeedTypesUsedV2CompatibilityRule(
            ICompatibilityDetectorServerTaskDataProvider compatibilityDetectorServerTaskDataProvider,
            IReadOnlyDocumentStore<Feed, string> feedDocumentStore)
        {
            this.compatibilityDetectorServerTaskDataProvider = compatibilityDetectorServerTaskDataProvider;
            this.feedDocumentStore = feedDocumentStore;
        }

        public string RuleName()
        {
            return "UnsupportedFeedTypesUsed";
        }

        public async Task<V2PipelineCompatibilityRuleResult> DetectIncompatibilitiesWithV2Pipeline(ServerTask serverTask, CancellationToken cancellationToken)
        {
            var project = await compatibilityDetectorServerTaskDataProvider.GetProcess(serverTask, cancellationToken);
            // When the provider finds no process for the task, the result is empty and the feed
            // store is never consulted.
            if (project == null)
            {
                return V2PipelineCompatibilityRuleResult.NoIncompatibilitiesFound();
            }

            return CheckForIncompatibilityReason(project, feedDocumentStore);
        }
    }
}
