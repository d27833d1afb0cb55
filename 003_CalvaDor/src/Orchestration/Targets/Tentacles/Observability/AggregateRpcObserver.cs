/*
 * Fans each RPC start and stop notification out to every observer in the list, in list order. Each
 * observer call is isolated: an exception is logged as a warning with the observer's type, the RPC
 * name, the request id and the destination, and the loop moves on. A failing observer therefore
 * never stops the others and never reaches the caller making the RPC.
 */
using System;
using System.Collections.Generic;
using Halibut.Transport.Observability;
using Halibut.Transport.Protocol;
using Serilog;

namespace CalvaDor.Orchestration.Targets.Tentacles.Observability
{
    public class AggregateRpcObserver : IRpcObserver
    {
        private readonly IReadOnlyList<IRpcObserver> rpcObservers;
        private readonly ILogger logger;

        public AggregateRpcObserver(IReadOnlyList<IRpcObserver> rpcObservers, ILogger logger)
        {
            this.rpcObservers = rpcObservers;
            this.logger = logger;
        }

        public void StartCall(RequestMessage request)
        {
            // Each observer is wrapped on its own, so one throwing in StartCall still gets
            // StopCall later, and the observers after it still run.
            foreach (var rpcObserver in rpcObservers)
            {
                try
                {
                    rpcObserver.StartCall(request);
                }
                catch (Exception ex)
                {
                    logger.Warning(ex, "Error in {RpcObserver}.StartCall() when observing method {RpcMethodName} request {RequestId} to {Uri}",
                        rpcObserver.GetType(),
                        TentacleRpcObserver.ToRpcName(request),
                        request.Id,
                        request.Destination.BaseUri);
                }
            }
        }

        /// <summary>
        /// Mirrors StartCall, with the same per-observer isolation and warning format.
        /// </summary>
        public void StopCall(RequestMessage request)
        {
            foreach (var rpcObserver in rpcObservers)
            {
                try
                {
                    rpcObserver.StopCall(request);
                }
                catch (Exception ex)
                {
                    logger.Warning(ex, "Error in {RpcObserver}.StopCall() when observing method {RpcMethodName} request {RequestId} to {Uri}",
                        rpcObserver.GetType(),
                        TentacleRpcObserver.ToRpcName(request),
                        request.Id,
                        request.Destination.BaseUri);
                }
            }
        }
    }
}
