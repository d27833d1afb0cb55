/*
 * Periodically gathers per-gateway Argo CD application counts and posts them as backend analytics
 * events. DoWork reads the clock once and gets one metrics record per gateway from
 * CollectApplicationMetrics. It maps each record to an ArgoCDInstanceReportedAnalyticsEvent
 * carrying that shared timestamp, then sends all events together in a single call.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using Octopus.Core.Infrastructure.BackgroundServices;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Time;

namespace Octopus.Core.Features.Kubernetes.ArgoCD.Telemetry;

public partial class ArgoCDInstanceReportedEventCollectorBackgroundTask : IPeriodicBackgroundService
{
    readonly IReadOnlyDocumentStore<ArgoCDApplication, ArgoCDApplicationId> argoCDApplicationStore;
    readonly IReadOnlyDocumentStore<ArgoCDGateway, ArgoCDGatewayId> argoCDGatewayStore;
    readonly IAmplitudeAnalyticsService amplitudeAnalyticsService;
    readonly IClock clock;

    public ArgoCDInstanceReportedEventCollectorBackgroundTask(
        IReadOnlyDocumentStore<ArgoCDApplication, ArgoCDApplicationId> argoCDApplicationStore,
        IAmplitudeAnalyticsService amplitudeAnalyticsService,
        IClock clock,
        IReadOnlyDocumentStore<ArgoCDGateway, ArgoCDGatewayId> argoCDGatewayStore)
    {
        this.argoCDApplicationStore = argoCDApplicationStore;
        this.argoCDGatewayStore = argoCDGatewayStore;
        this.amplitudeAnalyticsService = amplitudeAnalyticsService;
        this.clock = clock;
    }

    /// <summary>
    /// Runs every two hours, so each run reports a snapshot of counts rather than a running total.
    /// </summary>
    public TimeSpan NextPollInterval => TimeSpan.FromHours(2);

    public async Task DoWork(CancellationToken cancellationToken)
    {
        // Read before collecting, so every event in this run carries the same time however long
        // collection takes.
        var eventTime = clock.GetUtcTime();

        var argoGatewayMetrics = await CollectApplicationMetrics(cancellationToken);

        // Select is lazy; the ToArray below builds each event exactly once before posting.
        var analyticEvents = argoGatewayMetrics.Select(m => new ArgoCDInstanceReportedAnalyticsEvent(m.GatewayName, m.SpaceId, m.TotalApplications, m.OctopusManagedApplications, eventTime));

        await amplitudeAnalyticsService.PostBackendEvents(analyticEvents.ToArray(), cancellationToken);
    }

    /// <summary>
    /// Holds one gateway's name, space, total application count and the OctopusManagedApplications
    /// count, passed to the event constructor in that order.
    /// </summary>
    readonly record struct ArgoGatewayMetrics(string GatewayName, SpaceId SpaceId, int TotalApplications, int OctopusManagedApplications)
    {
    }
}
