using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Kubernetes;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Grpc.Stream;
using Octopus.Time;
using Serilog;

namespace CalvaDor.ScheduledJobs.Jobs.Grpc
{
    /// <summary>
    /// Job that runs on every node and refreshes the connection records held by each gRPC stream
    /// connection manager in this node's tracker. It runs every five minutes while the
    /// high-availability toggle is on and calls RefreshAllConnectionRecords on each manager in
    /// turn. A failure in one manager is logged with that manager's type name and does not stop the
    /// others.
    /// </summary>
    public class RefreshActiveGrpcConnectionsJob : IEveryNodeJob
    {
        private static readonly TimeSpan RefreshInterval = TimeSpan.FromMinutes(5);
        private readonly GrpcConnectionManagerTracker tracker;
        private readonly GrpcHighAvailabilityFeatureToggle grpcHighAvailabilityFeatureToggle;
        private readonly IClock clock;
        private readonly ILogger logger;

        public RefreshActiveGrpcConnectionsJob(
            GrpcConnectionManagerTracker tracker,
            GrpcHighAvailabilityFeatureToggle grpcHighAvailabilityFeatureToggle,
            IClock clock,
            ILogger logger)
        {
            this.tracker = tracker;
            this.grpcHighAvailabilityFeatureToggle = grpcHighAvailabilityFeatureToggle;
            this.clock = clock;
            this.logger = logger;
        }

        public DateTimeOffset GetNextRunTime() => clock.GetUtcTime().Add(RefreshInterval);

        public async Task Trigger(CancellationToken cancellationToken)
        {
            // With the toggle off, no manager is refreshed on this run.
            if (!await grpcHighAvailabilityFeatureToggle.IsEnabled(cancellationToken))
                return;

            var managers = tracker.StreamConnectionManagers;

            foreach (var manager in managers)
            {
                // The catch is per manager, so one failure does not stop the rest. Because it
                // catches every Exception, cancellation exceptions from a manager are also logged
                // here rather than ending the loop.
                try
                {
                    await manager.RefreshAllConnectionRecords(cancellationToken);
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Error refreshing connections for manager {ManagerType}", manager.GetType().FriendlyName());
                }
            }
        }
    }
}
