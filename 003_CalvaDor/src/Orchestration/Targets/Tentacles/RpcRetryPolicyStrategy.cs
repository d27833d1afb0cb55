/*
 * Chooses which duration of an RPC retry policy applies to a call.
 */
using System;
using Octopus.Core.Model.Policies;

namespace CalvaDor.Orchestration.Targets.Tentacles;

// Helper to interpret MachineRpcCallRetryPolicy
public class RpcRetryPolicyStrategy
{
    public TimeSpan? RetryDuration(MachineRpcCallRetryPolicy? retryPolicy, bool isHealthCheck)
    {
        // Null and disabled policies both give null; an enabled policy picks its duration by
        // isHealthCheck.
        if (retryPolicy is not { Enabled: true })
        {
            return null;
        }

        return isHealthCheck ? retryPolicy.HealthCheckRetryDuration : retryPolicy.RetryDuration;
    }
}
