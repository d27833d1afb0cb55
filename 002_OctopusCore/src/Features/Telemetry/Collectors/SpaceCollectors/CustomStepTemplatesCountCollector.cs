/*
 * Counts the custom step templates, meaning action templates with a null
 * CommunityActionTemplateId, and reports the figure under the "customsteptemplates" key.
 * CollectForSpace scopes the action template store to one space and CollectForAllSpaces scopes it
 * to every space partition. Both pass the scoped store to one shared counting method, so the two
 * figures always use the same rule.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public class CustomStepTemplatesCountCollector : ISpaceTelemetryCollector
    {
        readonly IReadOnlyDocumentStore<ActionTemplate, string> actionTemplateDocumentStore;

        public CustomStepTemplatesCountCollector(IReadOnlyDocumentStore<ActionTemplate, string> actionTemplateDocumentStore)
        {
            this.actionTemplateDocumentStore = actionTemplateDocumentStore;
        }
        
        public string TelemetryKey => "customsteptemplates";
        public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            var customStepTemplates = await GetCustomStepTemplateCount(actionTemplateDocumentStore.ForSpace(spaceId, explanation:"Count specific to space"), cancellationToken);
            return new KeyValuePair<string, object>(TelemetryKey, customStepTemplates);
        }

        public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            var customStepTemplates = await GetCustomStepTemplateCount(actionTemplateDocumentStore.ForAllSpacePartitions(explanation: "Count for all spaces"), cancellationToken);
            return new KeyValuePair<string, object>(TelemetryKey, customStepTemplates);
        }
        
        /// <summary>
        /// The two entry points differ only in how the store is scoped. A template with any
        /// CommunityActionTemplateId value, including an empty string, is left out, so only a null
        /// link counts as custom. A scope with no templates gives 0.
        /// </summary>
        static async Task<int> GetCustomStepTemplateCount(IReadOnlyDocumentStore<ActionTemplate, string> scopedStore, CancellationToken cancellationToken)
        {
            return await scopedStore.Query().Where(t => t.CommunityActionTemplateId == null).CountAsync(cancellationToken);
        }
    }
}
