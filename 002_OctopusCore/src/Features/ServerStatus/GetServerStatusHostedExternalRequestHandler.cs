/*
 * Answers the external hosted status request with high-level health flags and counts how often
 * that answer fails. Handle reads the maintenance singleton and the cluster draining state, and
 * treats the cluster as operating normally only when neither applies. On a modelling node it also
 * requires at least one active execution-capable node before reporting healthy. Every call ends in
 * the finally block, which reports to the injected FailureTracker: success resets its counter,
 * while a thrown exception increments it before being rethrown. The counter lives on that tracker
 * instance, so consecutive failures accumulate only across requests that share it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ServerStatus.MessageContracts;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using Octopus.Core.Extensions;
using Octopus.Core.Properties;
using Octopus.Core.Resources;
using Octopus.Core.Model.Maintenance;
using Octopus.Core.Model.Clustering;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Attributes;
using Serilog;

namespace Octopus.Core.Features.ServerStatus;

[Experimental]
public class GetServerStatusHostedExternalRequestHandler : IHandleRequest<GetServerStatusHostedExternalRequest, GetServerStatusHostedExternalResponse>
{
    private readonly ILogger logger;
    private readonly IReadOnlyDocumentStore<MaintenanceConfiguration, string> documentStore;
    private readonly IOctopusClusterService clusterService;
    readonly FailureTracker failureTracker;

    public GetServerStatusHostedExternalRequestHandler(ILogger logger,
        IReadOnlyDocumentStore<MaintenanceConfiguration, string> documentStore,
        IOctopusClusterService clusterService,
        FailureTracker failureTracker)
    {
        this.logger = logger;
        this.documentStore = documentStore;
        this.clusterService = clusterService;
        this.failureTracker = failureTracker;
    }

    public async Task<GetServerStatusHostedExternalResponse> Handle(GetServerStatusHostedExternalRequest request, CancellationToken cancellationToken)
    {
        // Starts true and is cleared only in the catch, so the finally block can tell whether the
        // try completed without throwing.
        var success = true;

        try
        {
            var maintenanceModeConfiguration = await this.documentStore.GetAsync(MaintenanceConfiguration.SingletonId, cancellationToken);
            var isClusterInMaintenanceMode = maintenanceModeConfiguration.IsInMaintenanceMode;
            var isClusterDrainingTasks = await this.clusterService.IsEntireClusterDrainingTasks(cancellationToken);

            var isClusterOperatingNormally = !isClusterInMaintenanceMode && !isClusterDrainingTasks;

            var isHealthy = isClusterOperatingNormally;

            // Checked only when the cluster already looks normal. For example, with no maintenance
            // and no draining, a modelling node that sees zero active execution-capable nodes
            // reports IsClusterOperatingNormally true and IsHealthy false.
            if (isClusterOperatingNormally && this.clusterService.IsRunningAsModellingNode(cancellationToken))
            {
                isHealthy = (await clusterService.GetAllActiveExecutionCapableNodes(cancellationToken)).Count > 0;
            }

            var serverStatusMessage = new HostedServerStatusExternalHealthResource
            {
                IsClusterInMaintenanceMode = isClusterInMaintenanceMode,
                IsClusterDrainingTasks = isClusterDrainingTasks,
                IsClusterOperatingNormally = isClusterOperatingNormally,
                IsHealthy = isHealthy
            };

            return new GetServerStatusHostedExternalResponse(serverStatusMessage);
        }
        catch (Exception)
        {
            success = false;
            // The bare throw keeps the original stack trace, so the exception still reaches the
            // caller after the finally block records the failure.
            throw;
        }
        finally
        {
            if (success)
                failureTracker.TrackSuccess();
            else
                await failureTracker.TrackFailure(cancellationToken);
        }
    }
    
    /// <summary>
    /// Tracks consecutive failures of the external status check.
    /// </summary>
    /// <remarks>After 8 consecutive failures (500's), will trigger a cleanup of the ADO.Net connection pools.
    /// This will cause the next database query to try and open a fresh database connection - and cause a login.</remarks>
    public sealed class FailureTracker
    {
        /// <summary>
        /// Read once per process from an environment variable, falling back to 8 when no value is
        /// obtained.
        /// </summary>
        static readonly int ClearAllPoolsConsecutiveFailureThreshold = EnvironmentVariables.TryGetOrDefault("OCTOPUS__GetServerStatusHostedExternalRequestHandler__ClearAllPoolsConsecutiveFailureThreshold", 8);

        IOctopusClusterService clusterService;
        readonly ILogger logger;
        /// <summary>
        /// Concurrent requests share this count, so it is only changed through Interlocked
        /// operations.
        /// </summary>
        int consecutiveFailureCount;

        public FailureTracker(ILogger logger, IOctopusClusterService clusterService)
        {
            this.clusterService = clusterService;
            this.logger = logger;
        }

        public void TrackSuccess() =>
            Interlocked.Exchange(ref consecutiveFailureCount, 0);

        public async Task TrackFailure(CancellationToken cancellationToken)
        {
            // Increment returns the new count atomically, so each concurrent failure sees a
            // distinct value and exactly one of them lands on each multiple of the threshold.
            var currentFailureCount = Interlocked.Increment(ref consecutiveFailureCount);

            if (currentFailureCount >= 5)
            {
                logger.Warning(
                    "GetServerStatusHostedExternalRequestHandler has failed {ConsecutiveFailureCount} consecutive times",
                    currentFailureCount);
            }

            // Pools are cleared on every multiple of the threshold, not just the first one. With
            // the default of 8 that happens at failures 8, 16, 24 and so on, as long as no success
            // resets the count in between. Warnings start earlier, at the fifth consecutive
            // failure.
            if (currentFailureCount % ClearAllPoolsConsecutiveFailureThreshold != 0)
                return;

            logger.Warning("{ClearAllPoolsConsecutiveFailureThreshold} consecutive GetServerStatusHostedExternalRequestHandler failures detected, " +
                           "calling SqlConnection.ClearAllPools",
                ClearAllPoolsConsecutiveFailureThreshold);
            Microsoft.Data.SqlClient.SqlConnection.ClearAllPools();
            // Right after the pools are cleared, a heartbeat is attempted using the cancellation
            // token of the failing request.
            await clusterService.TryHeartbeat(cancellationToken);
        }
    }
}
