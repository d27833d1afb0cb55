/*
 * Tracks in-flight Halibut RPC calls by request id and periodically logs those that have run past
 * a threshold. StartCall and StopCall add and remove entries in a concurrent dictionary, while a
 * background loop started by the constructor scans a snapshot of it, logs each long call, then
 * waits for the check interval. Dispose cancels that loop, and a call that is still running is
 * logged again on every check until it stops.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Halibut.Transport.Observability;
using Serilog;

namespace CalvaDor.Orchestration.Targets.Tentacles.Observability
{
    /// <summary>
    /// Logs all tentacle RPC calls that take more than <see cref="DefaultLogRpcCallsThatTakeLongerThan"/> every
    /// <see cref="DefaultHowOftenToCheckForLongRunningRpcCalls"/>.
    /// </summary>
    public class TentacleLongRunningRpcObserver : IRpcObserver, IDisposable
    {
        private readonly ILogger logger;
        private readonly TimeSpan logRpcCallsThatTakeLongerThan;
        private readonly TimeSpan howOftenToCheckForLongRunningRpcCalls;

        private static readonly TimeSpan DefaultLogRpcCallsThatTakeLongerThan = TimeSpan.FromHours(1);
        private static readonly TimeSpan DefaultHowOftenToCheckForLongRunningRpcCalls = TimeSpan.FromMinutes(15);

        public TentacleLongRunningRpcObserver(ILogger logger) : this(logger, DefaultLogRpcCallsThatTakeLongerThan, DefaultHowOftenToCheckForLongRunningRpcCalls)
        {
        }

        /// <summary>
        /// Keyed by request id. Entries live from StartCall to StopCall and are read by the monitor
        /// loop on another thread, hence the concurrent dictionary.
        /// </summary>
        private readonly ConcurrentDictionary<string, InFlightRpcDetails> RpcCallDurations = new();
        private readonly CancellationTokenSource cancellationTokenSource = new();

        public TentacleLongRunningRpcObserver(ILogger logger, TimeSpan logRpcCallsThatTakeLongerThan, TimeSpan howOftenToCheckForLongRunningRpcCalls)
        {
            this.logger = logger;
            this.logRpcCallsThatTakeLongerThan = logRpcCallsThatTakeLongerThan;
            this.howOftenToCheckForLongRunningRpcCalls = howOftenToCheckForLongRunningRpcCalls;

            // The task is not awaited, and any exception inside it is swallowed by the loop's
            // catch.
            _ = Task.Run(() => MonitorForLongRunningRpcCalls(cancellationTokenSource.Token));
        }

        public void StartCall(Halibut.Transport.Protocol.RequestMessage request)
        {
            // The indexer overwrites, so a repeated request id replaces the entry and restarts its
            // stopwatch.
            RpcCallDurations[request.Id] = new InFlightRpcDetails(request);
        }

        public void StopCall(Halibut.Transport.Protocol.RequestMessage request)
        {
            // Removing an id that was never started, or was already removed, does nothing.
            RpcCallDurations.TryRemove(request.Id, out _);
        }

        public void Dispose()
        {
            cancellationTokenSource.Cancel();
            cancellationTokenSource.Dispose();
        }

        private async Task MonitorForLongRunningRpcCalls(CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationTokenSource.IsCancellationRequested)
                {
                    // ToArray takes a snapshot so that calls starting or stopping during the scan
                    // do not disturb the loop. With the defaults, the first scan runs immediately,
                    // and a call started at minute one passes one hour at minute 61 and is first
                    // logged at the minute-75 check.
                    foreach (KeyValuePair<string, InFlightRpcDetails> keyValuePair in RpcCallDurations.ToArray())
                    {
                        if (keyValuePair.Value.RunTime.Elapsed > logRpcCallsThatTakeLongerThan)
                        {
                            var inFlightRpcDetails = keyValuePair.Value;
                            logger.Information("Halibut RPC call {RequestId} to {URI} for method {RpcMethodName} has run for at least: {Duration}s", inFlightRpcDetails.RequestId, inFlightRpcDetails.EndpointUri, inFlightRpcDetails.RpcName(), inFlightRpcDetails.RunTime.Elapsed.TotalSeconds);
                        }
                    }

                    // Cancellation from Dispose makes this delay throw, which ends the loop
                    // through the catch below.
                    await Task.Delay(howOftenToCheckForLongRunningRpcCalls, cancellationToken);
                }
            }
            catch (Exception)
            {
                // Ignored
            }
        }
    }

    public class InFlightRpcDetails
    {
        public Stopwatch RunTime { get; }
        public string ServiceName { get; }
        public string MethodName { get; }
        public Uri EndpointUri { get; }
        public string RequestId { get; }

        public InFlightRpcDetails(Halibut.Transport.Protocol.RequestMessage requestMessage)
        {
            RunTime = Stopwatch.StartNew();
            RequestId = requestMessage.Id;
            ServiceName = requestMessage.ServiceName;
            MethodName = requestMessage.MethodName;
            EndpointUri = requestMessage.Destination.BaseUri;
        }

        public string RpcName() => ServiceName + "." + MethodName;
    }
}
