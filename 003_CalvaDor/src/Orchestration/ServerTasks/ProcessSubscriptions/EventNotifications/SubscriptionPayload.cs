/*
 * Mutable struct of subscription, event and batch fields. As a value type it is copied on each
 * assignment, so setting a property on a copy leaves the original unchanged.
 */
using Octopus.Core.Resources;

namespace CalvaDor.Orchestration.ServerTasks.ProcessSubscriptions.EventNotifications;

public struct SubscriptionPayload
{
    public string ServerUri { get; set; }
    public string ServerAuditUri { get; set; }
    public DateTimeOffset BatchProcessingDate { get; set; }
    public SubscriptionResource Subscription { get; set; }
    public EventResource Event { get; set; }
    public string BatchId { get; set; }
    public int TotalEventsInBatch { get; set; }
    public int EventNumberInBatch { get; set; }
}
