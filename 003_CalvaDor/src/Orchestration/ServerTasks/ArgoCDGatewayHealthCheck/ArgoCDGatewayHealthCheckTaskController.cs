/*
 * Runs a server task that checks the health of Argo CD gateways, either every stored gateway or
 * the one named in the task arguments. The gateways are loaded in one unit of work, then each is
 * checked in parallel in its own planned log block. Each check reports through the remote facade
 * and saves the new status and install details to a freshly read copy of the gateway. Results are
 * gathered per gateway id in a concurrent dictionary, which feeds both the summary block and the
 * final check that fails the task when any gateway was not healthy.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using Octopus.Core.Features.Kubernetes.ArgoCD.Events;
using Octopus.Core.Grpc.Stream;
using Octopus.Core.Infrastructure.Logging;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Model.ServerTasks.ArgoCDGatewayHealthCheck;
using Octopus.Core.Persistence;
using Octopus.Core.Orchestration.ServerTasks;
using Octopus.Core.Model.Users;
using Octopus.Core.Routes;
using Octopus.Core.Util;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Plumbing;
using CalvaDor.Orchestration.Targets.Tasks;
using Octopus.TinyTypes;
using Octopus.Versioning;
using Serilog;
using NodaTime;

namespace CalvaDor.Orchestration.ServerTasks.ArgoCDGatewayHealthCheck
{
    using ProgressTracker = Plumbing.ProgressTracker;
    [TaskController("ArgoCDGatewayHealthCheck", typeof(ArgoCDGatewayHealthCheckTaskArguments))]
    public class ArgoCDGatewayHealthCheckTaskController : ITaskController
    {
        /// <summary>
        /// The optional ArgoCDGatewayId in these arguments narrows the run to that one gateway;
        /// when it is null every stored gateway is checked.
        /// </summary>
        readonly ArgoCDGatewayHealthCheckTaskArguments arguments;
        /// <summary>
        /// Stamped onto each gateway together with its new health status.
        /// </summary>
        readonly ServerTaskId serverTaskId;
        readonly ITaskLogFactory taskLogFactory;
        readonly ITaskLogStack taskLogStack;
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;
        readonly IArgoCDGatewayHealthRemoteFacade gatewayHealthRemoteFacade;
        /// <summary>
        /// Supplies both the instant recorded with each status change and the analytics event time;
        /// these come from separate calls and can differ.
        /// </summary>
        readonly IClock clock;
        readonly ILogger logger;

        public ArgoCDGatewayHealthCheckTaskController(
            ArgoCDGatewayHealthCheckTaskArguments arguments,
            ServerTaskId serverTaskId,
            ITaskLogFactory taskLogFactory,
            ITaskLogStack taskLogStack,
            IUnitOfWorkExecutor unitOfWorkExecutor,
            IArgoCDGatewayHealthRemoteFacade gatewayHealthRemoteFacade,
            IClock clock,
            ILogger logger)
        {
            this.arguments = arguments;
            this.serverTaskId = serverTaskId;
            this.taskLogFactory = taskLogFactory;
            this.taskLogStack = taskLogStack;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
            this.gatewayHealthRemoteFacade = gatewayHealthRemoteFacade;
            this.clock = clock;
            this.logger = logger;
        }

        public async Task Execute(CancellationToken cancellationToken)
        {
            // Every block this task writes, per gateway and summary alike, hangs off a log created
            // for the correlation id at the top of the log stack.
            var taskLog = taskLogFactory.Create(taskLogStack.Peek().CorrelationId);
            var gateways = await GetGatewaysToHealthCheck(cancellationToken);
            // An empty store, or a filter id that matches no gateway, ends the task successfully
            // without planning any blocks.
            if (gateways.Count == 0)
            {
                taskLog.Info("There are no Argo CD gateways to check");
                return;
            }

            var progress = new ProgressTracker(taskLog);
            taskLog.InfoFormat("Performing health check on {0:n0} Argo CD {0:p:gateways}", gateways.Count);
            progress.Begin("{0:n0} of {1:n0} health checks complete", gateways.Count);

            // Filled by checks running at the same time; a gateway gets an entry only after both
            // its check and its store update have finished.
            var gatewayHealthSummaries = new ConcurrentDictionary<ArgoCDGatewayId, ArgoCDGatewayHealthResult>();

            // Each gateway runs inside its own planned log block, with at most the default
            // mixed-task parallelism running at once.
            await OctoParallel.ForEach(GetPlannedItems(gateways.Values, taskLog), Core.Tasks.MaxParallelism.DefaultForMixedTasks, async (plannedBlock, ct) =>
            {
                if (plannedBlock.WorkItem is not null)
                {
                    var updated = await PerformHealthCheckAndUpdateEntity(plannedBlock.WorkItem, plannedBlock.TaskLog, progress, gatewayHealthSummaries, ct);
                    // Swaps in the entity that was re-read and saved, or the original one if the
                    // gateway had vanished, so the summary prints the latest name.
                    gateways[plannedBlock.WorkItem.Id] = updated;
                }
            }, taskLogFactory,
                cancellationToken: cancellationToken, onTaskFailure: OctoParallel.OnTaskFailure.ContinueStartingNewTasks, waitForLeftOversToComplete: true);

            progress.Complete();

            // The summary is written before the failure check so it still appears when the task
            // then throws.
            LogSummary(taskLog, gateways, gatewayHealthSummaries);

            // Any status other than Healthy fails the task, so gateways with Argo CD connection
            // issues fail it just as offline ones do.
            if (WasAnyUnhealthy(gatewayHealthSummaries))
                throw new ActivityFailedException("The health check failed. One or more Argo CD gateways were not available.");
        }

        void LogSummary(ITaskLog taskLog, Dictionary<ArgoCDGatewayId, ArgoCDGateway> gateways, ConcurrentDictionary<ArgoCDGatewayId, ArgoCDGatewayHealthResult> gatewayHealthResults)
        {
            // Planned under the task log and closed by Finish at the end of this method.
            var block = taskLogFactory.PlanFutureBlock(taskLog, "Summary");

            // Only three groups are written: available and healthy, available with Argo CD
            // connection issues (with the error appended), and unavailable shown as Offline; an
            // available result with any other status is listed in none of them.
            LogGatewayHealthResults(gatewayHealthResults.Where(kvp => kvp.Value is AvailableArgoCDGatewayHealthResult && kvp.Value.HealthStatus == ArgoCDGatewayHealthStatus.Healthy).ToList(), "Healthy");
            LogGatewayHealthResults(gatewayHealthResults.Where(kvp => kvp.Value is AvailableArgoCDGatewayHealthResult && kvp.Value.HealthStatus == ArgoCDGatewayHealthStatus.ArgoCDConnectionIssues).ToList(), "Argo CD connection issues",
                result => $", error: {((AvailableArgoCDGatewayHealthResult)result).ArgoCDConnectionError}");
            LogGatewayHealthResults(gatewayHealthResults.Where(kvp => kvp.Value is UnavailableArgoCDGatewayHealthResult).ToList(), "Offline");

            // Writes a heading and then one line per gateway, linking its name to its Argo CD
            // instance page in its space; an empty group writes nothing, not even the heading.
            void LogGatewayHealthResults(List<KeyValuePair<ArgoCDGatewayId, ArgoCDGatewayHealthResult>> machineHealthResults, string heading, Func<ArgoCDGatewayHealthResult, string>? extraMessageText = null)
            {
                if (machineHealthResults.Count == 0)
                    return;

                block.Info(heading);
                foreach (var (gatewayId, result) in machineHealthResults)
                {
                    // Every result id came from a gateway in this dictionary, so the indexer
                    // lookup finds it.
                    var gateway = gateways[gatewayId];
                    var gatewayIdValue = gateway.Id;
                    var route = Route.Web.ForSpace(gateway.SpaceId).ArgoCDInstances.Show;
                    var gatewayDetailsRoute = UrlTemplate.Resolve(route, new { id = gatewayIdValue.Value });
                    var logMessage = $"[{gateway.Name}]({gatewayDetailsRoute})";
                    block.Info($" - {logMessage}{extraMessageText?.Invoke(result)}");
                }
            }

            if (WasAnyUnhealthy(gatewayHealthResults))
                block.Fatal("One or more Argo CD Gateways were not healthy. Please see the output Log for details.");
            
            taskLogFactory.Finish(block);
        }

        /// <summary>
        /// For example, results Healthy, Healthy and ArgoCDConnectionIssues give true, while an
        /// empty dictionary gives false.
        /// </summary>
        static bool WasAnyUnhealthy(ConcurrentDictionary<ArgoCDGatewayId, ArgoCDGatewayHealthResult> gatewayHealthResults)
            => gatewayHealthResults.Values.Any(result => result.HealthStatus != ArgoCDGatewayHealthStatus.Healthy);

        async ValueTask<Dictionary<ArgoCDGatewayId, ArgoCDGateway>> GetGatewaysToHealthCheck(CancellationToken cancellationToken)
        {
            return await unitOfWorkExecutor.Execute<IReadOnlyDocumentStore<ArgoCDGateway, ArgoCDGatewayId>, Dictionary<ArgoCDGatewayId, ArgoCDGateway>>(async (gatewayStore, ct) =>
            {
                // Both branches build a dictionary keyed by gateway id, which later lets results
                // and updated entities be matched back to their gateway.
                return await (arguments.ArgoCDGatewayId is not null ? gatewayStore.Query().Where(g => g.Id == arguments.ArgoCDGatewayId) : gatewayStore.Query())
                    .ToDictionaryAsync(g => g.Id, g => g, cancellationToken);
            }, cancellationToken);
        }

        List<Planned<ArgoCDGateway>> GetPlannedItems(IEnumerable<ArgoCDGateway> argoCDGateways, ITaskLog taskLog)
        {
            // ToList plans a block for every gateway, titled with its name, before any check
            // begins.
            return argoCDGateways.Select(g =>
                Planned.CreateFutureBlock(g, $"Check Argo CD Gateway: {g.Name}", taskLog, taskLogFactory)
            ).ToList();
        }

        async Task<ArgoCDGateway> PerformHealthCheckAndUpdateEntity(ArgoCDGateway argoCDGateway, ITaskLog taskLog, ProgressTracker progress, ConcurrentDictionary<ArgoCDGatewayId, ArgoCDGatewayHealthResult> gatewayHealthSummaries, CancellationToken cancellationToken)
        {
            // Covers the remote check and the recording step; it is completed with context in each
            // branch that reaches the update, but not when the gateway has left the store.
            using var op = logger.BeginTimedOperation("Running health check for Argo CD Gateway");
            ArgoCDGatewayHealthResult result;
            try
            {
                result = await gatewayHealthRemoteFacade.CheckHealth(argoCDGateway, cancellationToken);
            }
            catch (StreamConnectionNotFoundException)
            {
                // With no gRPC stream for the gateway, it is recorded as unavailable and the log
                // points the user to the gateway's own events and logs.
                taskLog.ErrorFormat("The Argo CD Gateway has not established a gRPC connection to CalvaDor. Check the gateway's events and logs to diagnose the connectivity issue.");
                result = new UnavailableArgoCDGatewayHealthResult();
            }
            catch (Exception ex)
            {
                // Any other failure is logged with its exception and also becomes unavailable, so
                // the error does not leave this method and the other checks carry on.
                taskLog.Fatal(ex, "Failed to check health via gRPC Health Service.");
                result = new UnavailableArgoCDGatewayHealthResult();
            }

            taskLog.Verbose("Recording health check results");
            var updatedGateway = argoCDGateway;
            await unitOfWorkExecutor.Execute<IDocumentStore<ArgoCDGateway, ArgoCDGatewayId>, IAmplitudeAnalyticsService>(async (store, analyticsService, ct) =>
            {
                // Re-reads the gateway inside this unit of work instead of changing the passed
                // instance, so the save starts from the stored document.
                var gateway = await store.GetOrNullAsync(argoCDGateway.Id, ct);
                if (gateway is null)
                {
                    // When the gateway was deleted after loading, nothing is saved and no
                    // analytics event is sent; the caller keeps the original entity, and progress
                    // and the result are still recorded.
                    taskLog.Warn($"Could not find Argo CD Gateway with Id {argoCDGateway.Id} to update.");
                    return;
                }

                gateway.ChangeHealthStatus(result.HealthStatus, clock.GetCurrentInstant(), serverTaskId);

                // Posted for every gateway still in the store, whatever its status, which is sent
                // as the enum name.
                await analyticsService.PostBackendEvents(
                [
                    new ArgoCDInstanceHealthCheckCompletedAnalyticsEvent(
                        User.SystemUserId,
                        clock.GetCurrentInstant(),
                        gateway.Name,
                        gateway.SpaceId,
                        result.HealthStatus.ToString())
                ], ct);

                if (result is AvailableArgoCDGatewayHealthResult availableArgoCDGatewayHealthResult)
                {
                    // Install details are stored only when both the gateway and the Helm chart
                    // versions parse; the Argo CD version may fail to parse and is then stored as
                    // null.
                    var argoCDGatewayVersion = VersionFactory.TryCreateSemanticVersion(availableArgoCDGatewayHealthResult.GatewayVersion);
                    var helmChartVersion = VersionFactory.TryCreateSemanticVersion(availableArgoCDGatewayHealthResult.HelmChartVersion);
                    if (argoCDGatewayVersion is not null && helmChartVersion is not null)
                    {
                        var installDetails = new ArgoCDGatewayInstallDetails(
                            argoCDGatewayVersion,
                            helmChartVersion,
                            availableArgoCDGatewayHealthResult.HelmReleaseName,
                            availableArgoCDGatewayHealthResult.KubernetesNamespace,
                            VersionFactory.TryCreateSemanticVersion(availableArgoCDGatewayHealthResult.ArgoCDVersion)
                        );
                        gateway.ChangeInstallDetails(installDetails);

                        taskLog.Info($"Argo CD Gateway version: {installDetails.GatewayVersion}");
                        taskLog.Info($"Helm chart version: {installDetails.HelmChartVersion}");
                        taskLog.Info($"Helm release name: {installDetails.HelmReleaseName}");
                        taskLog.Info($"Kubernetes namespace: {installDetails.KubernetesNamespace}");
                        op.Complete(l => l
                            .ForContext("GatewayId", argoCDGateway.Id)
                            .ForContext("GatewayClientId", argoCDGateway.GrpcClientId)
                            .ForContext("IsAvailable", true)
                            .ForContext("GatewayVersion", installDetails.GatewayVersion)
                            .ForContext("HelmChartVersion", installDetails.HelmChartVersion)
                            .ForContext("ArgoCDVersion", installDetails.ArgoCDVersion?.ToString() ?? "unknown")
                        );
                        if (installDetails.ArgoCDVersion is not null)
                            taskLog.Info($"Argo CD version: {installDetails.ArgoCDVersion}");

                        // This error is logged only when install details were recorded; the
                        // summary lists it separately from this log.
                        if (!string.IsNullOrEmpty(availableArgoCDGatewayHealthResult.ArgoCDConnectionError))
                        {
                            taskLog.Fatal($"Argo CD connection error: {availableArgoCDGatewayHealthResult.ArgoCDConnectionError}");
                        }
                    }
                    else
                    {
                        // An available gateway whose versions do not parse is logged here as not
                        // available, and its previous install details stay unchanged.
                        op.Complete(l => l
                            .ForContext("GatewayId", argoCDGateway.GrpcClientId)
                            .ForContext("IsAvailable", false)
                        );
                    }
                }
                else
                {
                    op.Complete(l => l
                        .ForContext("GatewayId", argoCDGateway.GrpcClientId)
                        .ForContext("IsAvailable", false)
                    );
                }

                // Saved without an audit entry; the reason string is passed along with the call.
                await store.WithoutAuditing("Argo CD Gateway health status updates are an internal detail which does not require auditing").Update(gateway, cancellationToken);
                updatedGateway = gateway;
            }, cancellationToken);

            // Runs only after the unit of work returns, so a failed store update leaves the
            // progress count short and keeps the gateway out of the summary and out of the
            // unhealthy check.
            progress.Increment();
            gatewayHealthSummaries.TryAdd(argoCDGateway.Id, result);
            return updatedGateway;
        }
    }
}
