/*
 * Gathers the connection log entries kept for a machine's endpoint and returns them as
 * ActivityLogElements. GetLogs first checks the distributed-logs toggle. If it is on,
 * GetLogsViaRpc builds the set of node names, and GetLogsFromNodes queries every node at once
 * through the cross-cluster runtime and merges the results newest first. If that path is off,
 * throws, or returns nothing, the logs come from this node's own Halibut runtime instead. Each
 * call builds its own endpoints and cancellation sources; only the injected services are shared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Halibut;
using Halibut.Diagnostics;
using Halibut.ServiceModel;
using Octopus.Core.Configuration;
using Octopus.Core.Features.Communications;
using Octopus.Core.Features.Machines.Diagnostics;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Machines;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.HostServices.Infrastructure;
using Serilog;

namespace CalvaDor.Communications.Diagnostics;

public class CommunicationLogFactory : ICommunicationLogFactory
{
    /// <summary>
    /// This is applied to each node's endpoint as its polling queue timeout, and is kept below
    /// OverallTimeout, which bounds the whole multi-node collection.
    /// </summary>
    private static readonly TimeSpan PerNodePollingTimeout = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan OverallTimeout = TimeSpan.FromSeconds(10);

    private readonly IHalibutRuntime halibut;
    private readonly CrossClusterHalibutRuntime crossClusterRuntime;
    private readonly IOctopusClusterService clusterService;
    private readonly CertificateLookupCache certificateLookupCache;
    private readonly IServerNodeName serverNodeName;
    private readonly DistributedCommunicationLogsFeatureToggle distributedCommunicationLogsFeatureToggle;
    private readonly RedisPRQFeatureToggle redisPrqFeatureToggle;
    private readonly ILogger logger;

    public CommunicationLogFactory(
        IHalibutRuntime halibut,
        CrossClusterHalibutRuntime crossClusterRuntime,
        IOctopusClusterService clusterService,
        CertificateLookupCache certificateLookupCache,
        IServerNodeName serverNodeName,
        DistributedCommunicationLogsFeatureToggle distributedCommunicationLogsFeatureToggle,
        RedisPRQFeatureToggle redisPrqFeatureToggle,
        ILogger logger)
    {
        this.halibut = halibut;
        this.crossClusterRuntime = crossClusterRuntime;
        this.clusterService = clusterService;
        this.certificateLookupCache = certificateLookupCache;
        this.serverNodeName = serverNodeName;
        this.distributedCommunicationLogsFeatureToggle = distributedCommunicationLogsFeatureToggle;
        this.redisPrqFeatureToggle = redisPrqFeatureToggle;
        this.logger = logger;
    }

    public async Task<List<ActivityLogElement>> GetLogs(Machine machine, CancellationToken cancellationToken)
    {
        // A machine without this endpoint configuration has no log source here, so an empty list
        // is returned before the toggle is read.
        if (machine.Endpoint.TryGetTentacleEndpointConfiguration(out var tentacleEndpoint) is false)
        {
            return [];
        }

        var useDistributedLogs = await distributedCommunicationLogsFeatureToggle.IsEnabled(cancellationToken);

        if (useDistributedLogs)
        {
            try
            {
                // An empty RPC result is treated like a failure, and control falls through to the
                // local logs.
                var rpcLogs = await GetLogsViaRpc(tentacleEndpoint.Uri.ToString(), tentacleEndpoint.Thumbprint, cancellationToken);
                if (rpcLogs.Any())
                {
                    return rpcLogs;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The filter lets cancellation reach the caller. Any other error is logged, and
                // the local fallback below runs.
                logger.Error(ex, "Failed to collect logs via RPC for endpoint {EndpointUri}, falling back to local logs", tentacleEndpoint.Uri);
            }
        }

        return GetLogsFromLocalNode(tentacleEndpoint.Uri.ToString(), tentacleEndpoint.Thumbprint);
    }

    private async Task<List<ActivityLogElement>> GetLogsViaRpc(
        string tentacleUri,
        string tentacleThumbprint,
        CancellationToken cancellationToken)
    {
        // The local node is always queried, even over RPC. The set drops it as a duplicate when it
        // also appears among the active nodes, and when redisPrqFeatureToggle is off it is the
        // only node.
        var nodeNames = new HashSet<string> { serverNodeName.ServerNodeName };

        if (redisPrqFeatureToggle.IsEnabled)
        {
            var allNodes = await clusterService.GetAllActiveNodes(cancellationToken);
            allNodes.Select(node => node.Name).ForEach(name => nodeNames.Add(name));
        }

        return await GetLogsFromNodes(nodeNames.ToList(), tentacleUri, tentacleThumbprint, cancellationToken);
    }

    private async Task<List<ActivityLogElement>> GetLogsFromNodes(
        List<string> nodeNames,
        string tentacleUri,
        string tentacleThumbprint,
        CancellationToken cancellationToken)
    {
        logger.Debug(
            "Collecting logs from {NodeCount} node(s) for endpoint {EndpointUri}",
            nodeNames.Count,
            tentacleUri);

        // One budget covers all nodes together. It is linked with the caller's token, so either
        // one cancels every pending request.
        using var timeoutCts = new CancellationTokenSource(OverallTimeout);
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

        // ToArray starts every node request at once. Awaiting them in array order keeps nodeIndex
        // aligned with nodeNames for the failure log.
        var logTasks = nodeNames
            .Select(nodeName => GetLogsFromNode(nodeName, tentacleUri, tentacleThumbprint, linkedCts.Token))
            .ToArray();

        var allLogs = new List<ActivityLogElement>();
        var failedNodeCount = 0;

        for (var nodeIndex = 0; nodeIndex < logTasks.Length; nodeIndex++)
        {
            // A node whose task throws, whatever the exception, is counted and skipped, so the
            // other nodes' logs are still returned.
            try
            {
                var nodeLogs = await logTasks[nodeIndex];
                allLogs.AddRange(nodeLogs);
            }
            catch (Exception ex)
            {
                var nodeName = nodeNames[nodeIndex];
                failedNodeCount++;
                logger.Warning(ex, "Failed to retrieve logs from node {NodeName}", nodeName);
            }
        }

        // For example, nodes returning 3 and 2 entries give 5 entries sorted newest first. If the
        // total exceeded InMemoryConnectionLogLimits.MaxLogEventsStored, only that many of the
        // newest would be kept.
        var mergedLogs = allLogs
            .OrderByDescending(log => log.OccurredAt)
            .Take(InMemoryConnectionLogLimits.MaxLogEventsStored)
            .ToList();

        // With 3 nodes and one failure this reports 2/3.
        logger.Verbose(
            "Returning {TotalLogs} logs from {SuccessfulNodes}/{TotalNodes} node(s) for endpoint {EndpointUri}",
            mergedLogs.Count,
            nodeNames.Count - failedNodeCount,
            nodeNames.Count,
            tentacleUri);

        return mergedLogs;
    }

    private async Task<List<ActivityLogElement>> GetLogsFromNode(
        string nodeName,
        string tentacleUri,
        string tentacleThumbprint,
        CancellationToken cancellationToken)
    {
        var serviceEndPoint = CreateNodeEndpoint(nodeName);
        // Use a shorter polling timeout for log collection since this is a "best effort"
        // operation with a 10-second overall timeout.
        serviceEndPoint.PollingRequestQueueTimeout = PerNodePollingTimeout;

        // The proxy comes from the node-to-node runtime, not the main one, so the request goes to
        // a server node rather than to the machine.
        var proxy = crossClusterRuntime.Runtime.CreateAsyncClient<ICommunicationLogService, IAsyncClientCommunicationLogService>(serviceEndPoint);

        var logs = await proxy.GetLogsForEndpointAsync(tentacleUri, tentacleThumbprint, new HalibutProxyRequestOptions(cancellationToken));

        logger.Debug("Retrieved {LogCount} logs from node {NodeName}", logs.Count, nodeName);
        return logs;
    }

    private ServiceEndPoint CreateNodeEndpoint(string nodeName)
    {
        // The node is addressed by a poll URI built from its name and trusted by the thumbprint of
        // the certificate in certificateLookupCache.
        var nodeUri = CrossClusterHalibutRPCService.CreateLocalPollUri(nodeName);
        var certificateThumbprint = certificateLookupCache.HalibutCertificate.Thumbprint;

        return new ServiceEndPoint(nodeUri, certificateThumbprint, crossClusterRuntime.Runtime.TimeoutsAndLimits);
    }

    private List<ActivityLogElement> GetLogsFromLocalNode(string tentacleUri, string tentacleThumbprint)
    {
        // The endpoint is built only for its BaseUri, the key under which the main runtime stores
        // logs; CommunicationLogService does the same lookup on other nodes.
        var serviceEndPoint = new ServiceEndPoint(tentacleUri, tentacleThumbprint, halibut.TimeoutsAndLimits);
        var halibutLogs = halibut.Logs.ForEndpoint(serviceEndPoint.BaseUri).GetLogs();

        return TentacleLogMapper.MapTentacleLogs(halibutLogs);
    }
}
