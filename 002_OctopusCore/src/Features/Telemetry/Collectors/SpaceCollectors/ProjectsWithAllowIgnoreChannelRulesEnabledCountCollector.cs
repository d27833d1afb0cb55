/*
 * Counts projects whose AllowIgnoreChannelRules flag is set and reports the count under
 * "projectswithallowignorechannelrulesenabled". Both entry points share one counting query and
 * differ only in how the document store is scoped: to a single space or to every space partition.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public class ProjectsWithAllowIgnoreChannelRulesEnabledCountCollector : ISpaceTelemetryCollector
    {
        private readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;

        public ProjectsWithAllowIgnoreChannelRulesEnabledCountCollector(IReadOnlyDocumentStore<Project, string> projectDocumentStore)
		{
			this.projectDocumentStore = projectDocumentStore;
        }

        public string TelemetryKey => "projectswithallowignorechannelrulesenabled";

        public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            // ForSpace narrows the store to one space, so the shared query counts only that
            // space's projects.
            var result = await GetProjectsWithAllowIgnoreChannelRulesEnabledCount(projectDocumentStore.ForSpace(spaceId), cancellationToken);
            return new KeyValuePair<string, object>(TelemetryKey, result);
        }

        public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            // ForAllSpacePartitions widens the store so that the same query counts projects across
            // every space.
            var result = await GetProjectsWithAllowIgnoreChannelRulesEnabledCount(projectDocumentStore.ForAllSpacePartitions(), cancellationToken);
            return new KeyValuePair<string, object>(TelemetryKey, result);
        }

        /// <summary>
        /// Filters on the boolean flag and counts the matching projects with CountAsync, returning
        /// 0 when none match.
        /// </summary>
        async Task<int> GetProjectsWithAllowIgnoreChannelRulesEnabledCount(IReadOnlyDocumentStore<Project, string> scopedDocumentStore,
            CancellationToken cancellationToken)
        {
            return await scopedDocumentStore
                         .Query()
                         .Where(p => p.AllowIgnoreChannelRules)
                         .CountAsync(cancellationToken);
        }
    }
}
