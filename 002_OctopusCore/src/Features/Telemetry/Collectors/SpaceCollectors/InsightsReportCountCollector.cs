/*
 * Reports the number of insights reports under the key insightReports. It uses the injected
 * counter's space-wide count for one space and its system-wide count for all spaces.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Insights.Reports.MessageContracts;
using Octopus.Core.Model;
using Octopus.Core.Model.Insights;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Telemetry.Collectors.SpaceCollectors;

public class InsightsReportCountCollector(ICountDocuments<InsightsReport, InsightsReportId> insightsReportCounter) : ISpaceTelemetryCollector
{
    public string TelemetryKey => "insightReports";
    public async Task<KeyValuePair<string, object>> CollectForSpace(SpaceId spaceId, CancellationToken cancellationToken)
    {
        // Awaiting an already completed task satisfies the async signature, while the count itself
        // is taken synchronously from the counter.
        await Task.CompletedTask;

        return new(TelemetryKey, insightsReportCounter.SpaceWideCount(spaceId));
    }

    public async Task<KeyValuePair<string, object>> CollectForAllSpaces(CancellationToken cancellationToken)
    {
        await Task.CompletedTask;

        return new(TelemetryKey, insightsReportCounter.SystemWideCount());
    }
}
