/*
 * Read-only queries over the RPC calls recorded for one client operation: whether a legacy service
 * was used, whether any call was retried, the total retry count and the longest call duration.
 * Each method is a single LINQ pass over RpcCalls.
 */
using System;
using System.Linq;
using Octopus.Tentacle.Contracts.Observability;

namespace CalvaDor.Orchestration.Targets.Tentacles.Observability
{
    public static class ClientOperationMetricsExtensionMethods
    {
        /// <summary>
        /// Service names are compared with exact, case-sensitive equality, so only a call whose
        /// Service is exactly "IScriptService" counts as legacy.
        /// </summary>
        static readonly string[] LegacyRpcServices = [
            "IScriptService"
        ];

        public static bool UsedLegacyService(this ClientOperationMetrics clientOperationMetrics)
        {
            return clientOperationMetrics.RpcCalls.Any(c => LegacyRpcServices.Contains(c.RpcCall.Service));
        }
        
        public static bool AnyRetriedRpcCalls(this ClientOperationMetrics clientOperationMetrics)
        {
            return clientOperationMetrics.RpcCalls.Any(c => c.WasRetried());
        }

        public static int RetryCount(this ClientOperationMetrics clientOperationMetrics)
        {
            #pragma warning disable CA1829
            // Only calls reporting a retry are summed. For example, retried calls reporting 2 and
            // 1 retries give 3, and an empty RpcCalls gives 0.
            return clientOperationMetrics.RpcCalls
                                         .Where(c => c.WasRetried())
                                         .Sum(c => c.Retries());
            #pragma warning restore CA1829
        }

        public static TimeSpan MaxRpcCallDuration(this ClientOperationMetrics clientOperationMetrics)
        {
            // Max over a non-nullable TimeSpan throws InvalidOperationException when RpcCalls is
            // empty, so callers need at least one recorded call.
            return clientOperationMetrics.RpcCalls.Max(c => c.Duration);
        }
    }
}
