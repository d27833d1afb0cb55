/*
 * Reports three project counts per space or system-wide: the total, the active (not disabled)
 * projects and the disabled projects. The result is a dictionary rather than a single pair, so one
 * collector contributes several telemetry keys.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors
{
    public class ProjectsCountCollector : ISpaceTelemetryCollectionCollector
    {
        readonly ICountDocuments<Project, string> projectCounter;

        public string TelemetryKey => "projects";
        /// <summary>
        /// The derived keys read "projects.active" and "projects.disabled", grouping them under the
        /// base "projects" key.
        /// </summary>
        public string TelemetryActiveKey => TelemetryKey + ".active";
        public string TelemetryDisabledKey => TelemetryKey + ".disabled";

		public ProjectsCountCollector(ICountDocuments<Project, string> projectCounter)
        {
            this.projectCounter = projectCounter;
        }

        public async Task<Dictionary<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;

            var telemetry = new Dictionary<string, object>();
            telemetry.Add(TelemetryKey, projectCounter.SpaceWideCount(spaceId));
            // The two predicates are complementary, so active plus disabled equals the total when
            // nothing changes between the calls. For example, 10 projects with 3 disabled report
            // 10, 7 and 3.
            telemetry.Add(TelemetryActiveKey, projectCounter.SpaceWideCount(spaceId, p => !p.IsDisabled));
            telemetry.Add(TelemetryDisabledKey, projectCounter.SpaceWideCount(spaceId, p => p.IsDisabled));
            return telemetry;
        }

        public async Task<Dictionary<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
        {
            await Task.CompletedTask;

            var telemetry = new Dictionary<string, object>();
            // Uses the same three counts as the per-space method, taken over all spaces. Each
            // count is a separate call to the counter.
            telemetry.Add(TelemetryKey, projectCounter.SystemWideCount());
            telemetry.Add(TelemetryActiveKey, projectCounter.SystemWideCount(p => !p.IsDisabled));
            telemetry.Add(TelemetryDisabledKey, projectCounter.SystemWideCount(p => p.IsDisabled));
            return telemetry;
        }
    }
}
