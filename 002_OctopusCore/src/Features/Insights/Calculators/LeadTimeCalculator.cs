using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Features.Insights.Data;
using Octopus.Core.Model;
using Octopus.Core.Model.Insights;
using Octopus.Core.Model.ServerTasks;

namespace Octopus.Core.Features.Insights.Calculators;

/// <summary>
/// Fills lead time on successful deployments by walking them in completion order against a single
/// release finder.
/// </summary>
internal static class LeadTimeCalculator
{
    /// <summary>
    /// Assigns the lead time to each deployments supplied using the releases. Each deployment
    /// is allocated the last tagged minor version that was deployed prior to the deployment was completed.
    ///
    /// Going through each successful deployment in order, a "lagging" release pointer is
    /// used to keep track of the release that should be used to calculate the lead time.
    /// Once the next release in the list to that pointer is found to have a published
    /// time that is after the deployment completed, the previous release is the one that the deployment
    /// used.
    ///
    /// Graphically, we start out with everything deployed using the first release:
    /// <code>
    ///   1           2        3  4
    /// ---o------------o---------o--o-----
    /// </code>
    /// Then start advancing the lagging release pointer as we encounter deployments:
    /// <code>
    ///   1           2        3  4
    /// ---o------------o---------o--o-----
    ///    *         * *           *  *
    ///             X
    /// </code>
    /// When a deployment is completed prior to the next release, the previous release is
    /// the one that is used:
    /// <code>
    ///       1           2        3  4
    /// ------o------------o---------o--o-----
    ///       ^
    ///  +----+ 
    /// </code>
    /// Each release that is skipped over is not deployed, and therefore we don't include
    /// them when calculating the metrics.
    /// </summary>
    /// <param name="deployments"> deployments > 1, sorted in completion date ascending order.</param>
    /// <param name="releases"> The set of releases that may apply to the deployments. </param>
    /// <param name="priorSuccessfullyDeployedReleaseFound">true if the caller knows a deployment was completed prior to the deployments supplied.</param>
    /// <returns>The next release reported by the release finder, or null when no releases are supplied.</returns>
    public static InsightsRelease? PopulateLeadTime(
        IReadOnlyCollection<InsightsDeploymentWithMetrics> deployments,
        IReadOnlyList<InsightsRelease> releases,
        bool priorSuccessfullyDeployedReleaseFound)
    {
        // With no releases there is nothing to measure from, so lead times stay unset and no next
        // release is reported.
        if (releases.Count == 0)
            return null;
            
        var finder = new LeadTimeReleaseFinder(releases);

        // Only successful deployments get a lead time; the ordering matters because the finder's
        // pointer only moves forward.
        foreach (var d in deployments.Where(d => d.TaskState == ServerTaskState.Success).OrderBy(d => d.CompletedTime))
        {
            // The most recent release that was assembled prior to the deployment completion
            // is the release we need to use when calculating lead time.
            // ReSharper disable once AssignNullToNotNullAttribute
            var releaseToCalculateFrom = finder.GetReleaseToCalculateFrom(d.ReleaseId, d);

            // A null result leaves LeadTime and its version unset rather than zero, so the
            // deployment is left out of lead time averages.
            if (releaseToCalculateFrom != null)
            {
                // Lead time runs from release assembly to deployment completion, e.g. assembled at
                // 09:00 and completed at 15:30 gives 6.5 hours.
                d.LeadTime = d.CompletedTime - releaseToCalculateFrom.Assembled;
                d.LeadTimeCalculatedFromVersion = releaseToCalculateFrom.ParsedVersion;
            }
        }

        // Returned after the loop so it reflects where the pointer ended up.
        return finder.GetNextRelease();
    }
}
