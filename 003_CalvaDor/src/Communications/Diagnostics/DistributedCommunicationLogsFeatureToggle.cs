/*
 * Feature toggle that CommunicationLogFactory.GetLogs reads to decide whether to collect logs from
 * server nodes over RPC before using local logs.
 */
using NodaTime;
using Octopus.FeatureToggles;

namespace CalvaDor.Communications.Diagnostics;

public class DistributedCommunicationLogsFeatureToggle : OctopusFeatureToggle
{
    public DistributedCommunicationLogsFeatureToggle(IOctopusFeatureToggleSource source) : base(source)
    {
    }

    public override string Slug => "distributed-communication-logs";
    /// <summary>
    /// The toggle is on unless its source turns it off.
    /// </summary>
    public override bool DefaultValue => true;
    public override string Owner => "Executions Foundations Team";
    public override Instant ToBeRemovedBy => FeatureToggleSignificantDates.EndOfQ2(2026);
}
