/*
 * Builds a cancellation token for a health check on one machine that fires when either the
 * caller's token cancels or a computed timeout elapses, and returns that timeout with it.
 */
using System;
using System.Linq;
using System.Threading;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Policies;
using CalvaDor.Orchestration.Targets;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers
{
    public static class CancellationTokenExtensionMethods
    {
        public static (TimeSpan, CancellationToken) CreateLinkedCancellationTokenWithTimeout(this CancellationToken cancellationToken, Machine target, MachinePolicy policy)
        {
            var machineTimeout = policy.ConnectionConnectTimeout + policy.ConnectionRetryTimeLimit;
            // Polling Tentacle is slooooooooooow.
            if (target.Endpoint is PollingTentacleEndpoint)
                machineTimeout = machineTimeout + TimeSpan.FromMinutes(10);
            // The timeout is the larger of the health-check script mutex timeout and the policy's
            // connect timeout plus retry limit. For example, 1 min + 2 min gives 3 min, which
            // becomes 13 min for a polling endpoint.
            var timeout = new[] { TargetsScriptMutexTimeouts.HealthCheck, machineTimeout }.Max();
            var timeoutSource = new CancellationTokenSource(timeout);
            var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutSource.Token).Token;
            return (timeout, linkedCancellation);
        }
    }
}
