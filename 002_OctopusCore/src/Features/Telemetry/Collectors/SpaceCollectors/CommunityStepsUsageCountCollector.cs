using Newtonsoft.Json;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Util;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.Spaces;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    /// <summary>
    /// Reports, for each shared library template in use, how many actions across non-frozen
    /// deployment and runbook processes point at it, keyed by the template's external id and sent
    /// as a URL-encoded JSON map.
    /// </summary>
    public class CommunityStepsUsageCountCollector : ISpaceTelemetryCollector
    {
        readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore;
        readonly IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore;
        readonly IReadOnlyDocumentStore<ActionTemplate, string> actionTemplateDocumentStore;
        readonly IReadOnlyDocumentStore<CommunityActionTemplate, string> communityActionTemplateDocumentStore;
        readonly ILogger logger;

        public CommunityStepsUsageCountCollector(
            IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessDocumentStore,
            IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore,
            IReadOnlyDocumentStore<ActionTemplate, string> actionTemplateDocumentStore,
            IReadOnlyDocumentStore<CommunityActionTemplate, string> communityActionTemplateDocumentStore,
            ILogger logger)
        {
            this.deploymentProcessDocumentStore = deploymentProcessDocumentStore;
            this.runbookProcessDocumentStore = runbookProcessDocumentStore;
            this.actionTemplateDocumentStore = actionTemplateDocumentStore;
            this.communityActionTemplateDocumentStore = communityActionTemplateDocumentStore;
            this.logger = logger;
        }

        public string TelemetryKey => "communitysteps";

        public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            var stepUsage = await GetCommunityStepUsages(
                deploymentProcessDocumentStore.ForSpace(spaceId),
                runbookProcessDocumentStore.ForSpace(spaceId),
                actionTemplateDocumentStore.ForSpace(spaceId),
                communityActionTemplateDocumentStore.ForSpace(spaceId),
                cancellationToken);
            var serializedCommunityTemplateStepUsages = JsonConvert.SerializeObject(stepUsage);
            // The per-space value is always encoded JSON, so an empty result is sent as an encoded
            // "{}" rather than an empty string.
            return new KeyValuePair<string, object>(TelemetryKey, UrlEncoder.Encode(serializedCommunityTemplateStepUsages));
        }

        public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            var stepUsage = await GetCommunityStepUsages(
                deploymentProcessDocumentStore.ForAllSpacePartitions(),
                runbookProcessDocumentStore.ForAllSpacePartitions(),
                actionTemplateDocumentStore.ForAllSpacePartitions(),
                communityActionTemplateDocumentStore.ForAllSpacePartitions(),
                cancellationToken);
            // Unlike the per-space path, an empty result here is sent as an empty string instead
            // of an encoded empty JSON object.
            var serializedCommunityTemplateStepUsages = stepUsage.Any() ? UrlEncoder.Encode(JsonConvert.SerializeObject(stepUsage)) : "";
            return new KeyValuePair<string, object>(TelemetryKey, serializedCommunityTemplateStepUsages);
        }

        async Task<Dictionary<Guid, int>> GetCommunityStepUsages(
            IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> scopedDeploymentProcessStore,
            IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> scopedRunbookProcessStore,
            IReadOnlyDocumentStore<ActionTemplate, string> scopedActionTemplateStore,
            IReadOnlyDocumentStore<CommunityActionTemplate, string> scopedCommunityActionTemplateStore,
            CancellationToken cancellationToken)
        {
            // Frozen processes are left out, so only processes still in use count toward usage.
            var deploymentProcesses = await scopedDeploymentProcessStore.Query().Where(d => d.IsFrozen == false).ToListAsync(cancellationToken);
            var runbookProcesses = await scopedRunbookProcessStore.Query().Where(r => r.IsFrozen == false).ToListAsync(cancellationToken);

            // Deployment and runbook processes are merged into one sequence so a template used in
            // both kinds is counted once per action in a single total.
            var allValidProcesses = deploymentProcesses.Cast<IProcess>().Concat(runbookProcesses);
            
            // This creates a dictionary indexed by the step template id with the ActionTemplate as the value
            // so we can have O(1) lookups when we need to pull the external community template id for the ActionTemplate
            // note this is an indirect reference, the ActionTemplate Id can be the same for multiple spaces,
            // which is why we cannot pre-index this and query it up front
            var stepTemplatesById = scopedActionTemplateStore.Query().ToDictionary(t => t.Id);
            
            // This creates a dictionary indexed by community action template id with the CommunityActionTemplate as the value,
            // so we can have O(1) lookups when we need to pull count the step occurrences.
            // note this is an indirect reference, the CommunityActionTemplate Id can be the same for multiple spaces,
            // which is why we cannot pre-index this and query it up front
            var communityTemplatesById = scopedCommunityActionTemplateStore.Query().ToDictionary(t => t.Id);

            var stepUsage = new Dictionary<Guid, int>();
            try
            {
                // Counts every action, not every process: a process that uses the same template in
                // three actions adds 3 to that template's count.
                stepUsage = allValidProcesses
                    .SelectMany(process => process.GetResolvedSteps(), (process, step) => new { process, step })
                    .SelectMany(a => a.step.Actions, (a, action) => new { a, action })
                    .Select(a => new { a, templateId = a.action.GetActionTemplateId() })
                    .Where(a => !string.IsNullOrEmpty(a.templateId))
                    .Select(a => new { a, template = stepTemplatesById[a.templateId] })
                    .Where(a => !string.IsNullOrEmpty(a.template.CommunityActionTemplateId))
                    .Select(a => new { a, communityTemplate = communityTemplatesById[a.template.CommunityActionTemplateId] })
                    .GroupBy(a => a.communityTemplate.ExternalId, a => a.communityTemplate)
                    .Where(g => g.Any())
                    .Select(g => new { key = g.Key, count = g.Count() }).ToDictionary(g => g.key, g => g.count);
            }
            catch (KeyNotFoundException exception)
            {
                // Any missing lookup leaves stepUsage as the empty dictionary created above, so
                // one dangling reference discards all counts for this scope.
                logger.Warning(exception, "Unable to get dictionary of community library steps and their usages in deployment processes");
            }

            return stepUsage;
        }
    }
}
