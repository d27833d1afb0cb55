/*
 * Runs a background loop that keeps the Halibut runtime polling a queue URI built from this server
 * node's name, so this node serves RPC work queued for that URI. StartAsync creates the
 * cancellation source and starts the loop on the thread pool without awaiting it; StopAsync
 * cancels that source and disposes it. Polling restarts after a failure or after it returns
 * without cancellation, waiting RetryDelay between attempts. The loop ends only once the token is
 * cancelled.
 */
using Halibut;
using Halibut.Util;
using Octopus.Core.Configuration;
using Octopus.Core.Infrastructure.Hosting;
using CalvaDor.Communications.Diagnostics;
using Serilog;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CalvaDor.Communications;

public class CrossClusterHalibutRPCService : IOctopusHostedService
{
    /// <summary>
    /// Pause before polling again, used after a failure and also after polling returns while not
    /// cancelled.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMinutes(5);

    readonly IHalibutRuntime halibut;
    readonly IServerNodeName serverNodeName;
    readonly ILogger logger;
    CancellationTokenSource? pollingCts;

    public CrossClusterHalibutRPCService(
        CrossClusterHalibutRuntime crossClusterRuntime,
        IServerNodeName serverNodeName,
        ILogger logger
    )
    {
        halibut = crossClusterRuntime.Runtime;
        this.serverNodeName = serverNodeName;
        this.logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // Do our stuff in the background
        await Task.CompletedTask;
        // The source is created here, so a StopAsync that runs before StartAsync finds it null and
        // returns.
        pollingCts = new CancellationTokenSource();
        var token = pollingCts.Token;

        // The loop is not awaited, so StartAsync returns at once. Passing the token to Task.Run
        // only stops the task from starting if cancellation has already happened.
        _ = Task.Run(async () => await StartPollingForWork(token), token);
    }

    async Task StartPollingForWork(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                var pollUri = CreateLocalPollUri(serverNodeName.ServerNodeName);

                logger.Information("Starting server-to-server polling on {PollUri}", pollUri);
                // Normally runs until the token is cancelled; a return without cancellation falls
                // through to the delay and another attempt.
                await halibut.PollForRPCOverQueueAsync(pollUri, token);
                logger.Information("Server-to-server polling stopped");
            }
            catch (Exception ex) when (!token.IsCancellationRequested)
            {
                logger.Error(ex, "Server-to-server polling failed. Retrying in {RetryDelay}...", RetryDelay);
            }

            // If it was cancelled, we stop; otherwise, wait before retrying
            if (!token.IsCancellationRequested)
            {
                await DelayWithoutException.Delay(RetryDelay, token);
            }
        }
    }

    public static Uri CreateLocalPollUri(string nodeName)
        => new Uri($"queue://{nodeName.ToLowerInvariant()}/");

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (pollingCts == null)
        {
            return;
        }

        try
        {
            await pollingCts.CancelAsync();
        }
        finally
        {
            pollingCts?.Dispose();
        }
    }
}
