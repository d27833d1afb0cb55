/*
 * Runs the Halibut listener that polling tentacles connect to and keeps the set of thumbprints
 * allowed to connect. Start opens the TCP port and, when configured, a WebSocket prefix, installs
 * the unauthorized-connect callback, then calls Reconfigure, which reloads thumbprints from
 * storage and hands them to Halibut as its trust list. Between reconfigurations, an unknown
 * thumbprint is checked against an in-memory copy refreshed at most once a minute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Halibut;
using NodaTime;
using Octopus.Core.Configuration;
using Octopus.Diagnostics.OpenTelemetry;
using Serilog;

namespace CalvaDor.Communications;

public class PollingEndpointDistributor(
    IPollingTentacleRetriever pollingTentacleRetriever,
    ICommunicationsConfiguration configuration,
    IHalibutRuntime halibut,
    IClock clock,
    ILogger logger,
    ServerRuntimeNetworkInformation serverRuntimeNetworkInformation)
    : IPollingEndpointDistributor
{
    readonly Duration cacheValidityDuration = Duration.FromSeconds(60);

    /// <summary>
    /// Holds the thumbprints from the last refresh and also serves as the lock guarding both this
    /// set and refresh work.
    /// </summary>
    readonly HashSet<string> trustedThumbprints = new();
    Instant lastCacheRefresh = Instant.MinValue;
    volatile bool isRefreshing;

    /// <summary>
    /// Instruct us to open a port for listening to polling connections
    /// </summary>
    public void Start()
    {
        using var activity = ActivitySources.Startup.StartActivity("PollingEndpointDistributor.Start");

        var port = configuration.ServicesPort;
        logger.Information("Starting halibut listener on port {Port}", port);

        try
        {
            var assignedPort = halibut.Listen(port);
            serverRuntimeNetworkInformation.SetListeningHalibutPort(assignedPort);
        }
        catch (Exception e)
        {
            logger.Error(e, "Failed to start halibut listener on port {Port}", port);
            throw;
        }

        if (!string.IsNullOrWhiteSpace(configuration.WebSocketPrefix))
        {
            halibut.ListenWebSocket(configuration.WebSocketPrefix);
            serverRuntimeNetworkInformation.SetListeningHalibutWebSocketPrefixes(new[] { configuration.WebSocketPrefix });
        }

        halibut.OnUnauthorizedClientConnect = OnUnauthorizedClientConnect;

        Reconfigure();
    }

    internal UnauthorizedClientConnectResponse OnUnauthorizedClientConnect(string clientName, string thumbprint)
    {
        // If the last refresh was at 0 s, a call at 30 s uses the cached set and a call at 61 s
        // reloads it first; a call at exactly 60 s does not reload, because the comparison is
        // strict. This answers Halibut for one client only and leaves Halibut's own trust list
        // unchanged.
        this.RefreshCacheIfStale();
        lock(trustedThumbprints)
        {
            if (this.trustedThumbprints.Contains(thumbprint))
            {
                return UnauthorizedClientConnectResponse.AllowConnection;
            }
        }

        return UnauthorizedClientConnectResponse.BlockConnection;
    }

    public void Stop()
    {
        //nothing need to do...yet
    }

    void RefreshCacheIfStale()
    {
        // the flag is an optimistic peek that just avoids acquiring the (potentially contended) lock
        // when another thread is already refreshing.
        if (isRefreshing)
        {
            // A caller that returns early here still waits on the lock held by the refresher
            // before it reads the set, so it sees the refreshed thumbprints.
            return;
        }
        if (clock.GetCurrentInstant() - lastCacheRefresh > cacheValidityDuration)
        {
            RefreshCache();
        }
    }

    /// <summary>
    /// Blocks while the cache is refreshed, preventing any other thread from committing a
    /// refresh operation concurrently.
    /// </summary>
    void RefreshCache()
    {
        lock(trustedThumbprints)
        {
            try
            {
                isRefreshing = true;
                // The timestamp is set before loading. If the retriever throws, the old set is
                // kept, and stale-check callers do not retry for another minute.
                lastCacheRefresh = clock.GetCurrentInstant();
                var pollingTentacles = pollingTentacleRetriever.GetPollingTentacleThumbprints();
                trustedThumbprints.Clear();
                foreach(var thumbprint in pollingTentacles ) trustedThumbprints.Add(thumbprint);
            }
            finally
            {
                isRefreshing = false;
            }
        }
    }

    public void Reconfigure()
    {
        RefreshCache();
        lock(trustedThumbprints)
        {
            halibut.TrustOnly(trustedThumbprints.ToArray());
        }
    }

    public void ReconfigureIfMissingThumbprint(params string[] thumbprints)
    {
        // With no thumbprints given, nothing happens. A single thumbprint that Halibut does not
        // yet trust triggers a full reload.
        if (thumbprints.Any(t => !halibut.IsTrusted(t)))
        {
            Reconfigure();
        }
    }
}
