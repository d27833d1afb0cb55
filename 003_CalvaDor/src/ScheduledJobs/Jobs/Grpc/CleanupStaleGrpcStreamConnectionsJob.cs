using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Kubernetes;
using Octopus.Core.Features.ScheduledJobs.Scheduling;
using Octopus.Core.Grpc.Stream;
using Octopus.Core.Model.Grpc;
using Octopus.Core.Persistence.Database;
using Octopus.Time;
using Microsoft.EntityFrameworkCore;
using Serilog;

namespace CalvaDor.ScheduledJobs.Jobs.Grpc
{
    /// <summary>
    /// Cluster-wide job that deletes records of gRPC stream connections not seen for an hour. Each
    /// run checks the high-availability toggle, computes a cutoff one hour before now, and deletes
    /// every ActiveGrpcStreamConnection row last seen at or before it, logging the count when any
    /// rows were removed. The next run is scheduled one hour after the current time, so the same
    /// hour serves as both the interval and the staleness limit.
    /// </summary>
    public class CleanupStaleGrpcStreamConnectionsJob : IOnePerClusterJob
    {
        /// <summary>
        /// Used both as the run interval and the age limit: at 12:00 the cutoff is 11:00, and a
        /// connection last seen at 11:00 or earlier is deleted.
        /// </summary>
        private static readonly TimeSpan StaleConnectionThreshold = TimeSpan.FromHours(1);
        private readonly IOctopusDbContextProvider dbContextProvider;
        private readonly IClock clock;
        private readonly GrpcHighAvailabilityFeatureToggle grpcHighAvailabilityFeatureToggle;
        private readonly ILogger logger;

        public CleanupStaleGrpcStreamConnectionsJob(
            IOctopusDbContextProvider dbContextProvider,
            IClock clock,
            GrpcHighAvailabilityFeatureToggle grpcHighAvailabilityFeatureToggle,
            ILogger logger)
        {
            this.dbContextProvider = dbContextProvider;
            this.clock = clock;
            this.grpcHighAvailabilityFeatureToggle = grpcHighAvailabilityFeatureToggle;
            this.logger = logger;
        }

        public DateTimeOffset GetNextRunTime() => clock.GetUtcTime().Add(StaleConnectionThreshold);

        public async Task Trigger(CancellationToken cancellationToken)
        {
            // When the toggle is off, no rows are touched.
            if (!await grpcHighAvailabilityFeatureToggle.IsEnabled(cancellationToken))
                return;

            var cutoffTime = clock.GetUtcTime().Subtract(StaleConnectionThreshold);
            var db = await dbContextProvider.GetAsync(cancellationToken);
            // ExecuteDeleteAsync runs one set-based delete in the database without loading
            // entities and returns the number of rows removed.
            var deletedCount = await db.Set<ActiveGrpcStreamConnection>()
                .Where(sc => sc.LastSeen <= cutoffTime)
                .ExecuteDeleteAsync(cancellationToken);

            // Runs that delete nothing log nothing.
            if (deletedCount > 0)
            {
                logger.Information(
                    "Deleted {Count} stale stream connections older than {Threshold}",
                    deletedCount,
                    StaleConnectionThreshold);
            }
        }
    }
}
