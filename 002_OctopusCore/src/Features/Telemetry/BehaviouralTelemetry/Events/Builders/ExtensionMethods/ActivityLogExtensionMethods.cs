/*
 * Flattens activity-log trees and matches deployment steps against them.
 * GetAllChildrenLogsRecursively gathers descendant nodes level by level. FindStepStatus scans such
 * a flat list to report the status logged for an action or its step.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Logging;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders.ExtensionMethods
{
    public static class ActivityLogExtensionMethods
    {
        /// <summary>
        /// Returns only descendants, never the input nodes, in level order: all children, then all
        /// grandchildren, and so on. Recursion ends at the first level with no children.
        /// </summary>
        public static IEnumerable<ActivityLogTreeNode> GetAllChildrenLogsRecursively(
            this IEnumerable<ActivityLogTreeNode> logs)
        {
            // Materialised so that Any and the recursive call do not enumerate the projection
            // twice.
            var deepLogs = logs.SelectMany(z => z.Children).ToArray();

            return deepLogs.Any()
                ? deepLogs.Concat(deepLogs.GetAllChildrenLogsRecursively())
                : deepLogs;
        }

        public static ActivityStatus? FindStepStatus(this IEnumerable<ActivityLogTreeNode> logs, DeploymentStep step, DeploymentAction action)
        {
            // This is a substring match, so an action named Deploy matches a node named Deploy web
            // app.
            var stepActionEvidence = logs.FirstOrDefault(z => z.Name.Contains(action.Name));

            // The step name is tried only when no node name contains the action name. The result
            // is null when neither matches.
            var statusToUse = stepActionEvidence?.Status ?? logs.FirstOrDefault(z => z.Name.Contains(step.Name))?.Status;
            return statusToUse;
        }
    }
}
