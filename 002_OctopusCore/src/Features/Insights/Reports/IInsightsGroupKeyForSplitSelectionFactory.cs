using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Octopus.Core.Features.Insights.Data;
using Octopus.Core.Features.Insights.MetricsSeries.MessageContracts;
using Octopus.Core.Model.Insights;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.Insights.Reports;

/// <summary>
/// Builds the function that maps each deployment stream to its group keys for a report split. Any
/// preparatory lookups are done once, inside the returned task, so the selector itself can run
/// synchronously per stream.
/// </summary>
internal interface IInsightsGroupKeyForSplitSelectionFactory
{
    /// <summary>
    /// Creates an appropriate selector for getting a group key from a <see cref="InsightsDeploymentStream"/>.
    /// This may do preparatory work, such as compiling a mapping from deployment to group key. even though the returned function is synchronous.
    /// </summary>
    public Task<Func<InsightsDeploymentStream, IReadOnlyList<string>>> GetGroupingKeysSelector(
        InsightsReport report,
        InsightsMetricsSplit split,
        TagSetId? tagSetId,
        IReadOnlyList<InsightsDeployment> deployments,
        CancellationToken cancellationToken);

    /// <summary>
    /// Turns an internal group key into the name shown to users for the given split, resolved
    /// against the supplied data pond.
    /// </summary>
    public Func<string, string> GetGroupKeyToUserVisibleNameMapper(InsightsDataPond pond, InsightsMetricsSplit split);
}
