/*
 * Derives retry facts from a call's attempt list, where a single attempt means no retry. For
 * example, three attempts give two retries, and an empty list gives zero rather than minus one.
 */
using Octopus.Tentacle.Contracts.Observability;

namespace CalvaDor.Orchestration.Targets.Tentacles.Observability;

public static class RpcCallMetricsExtensionMethods
{
    public static bool WasRetried(this RpcCallMetrics rpcCallMetrics) 
    {
        return rpcCallMetrics.Attempts.Count > 1;
    }

    public static int Retries(this RpcCallMetrics rpcCallMetrics)
    {
        if (rpcCallMetrics.Attempts.Count == 0)
            return 0;

        return rpcCallMetrics.Attempts.Count - 1;
    }
}
