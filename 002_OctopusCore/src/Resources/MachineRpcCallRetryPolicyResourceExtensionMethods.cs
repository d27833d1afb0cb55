/*
 * Maps a machine RPC call retry policy between its resource form and its model form in both
 * directions, copying Enabled, RetryDuration and HealthCheckRetryDuration unchanged. Each method
 * reports a null argument through ThisShouldNeverHappen and then returns null, which matches the
 * NotNullIfNotNull contract that the result is non-null only when the source is.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Model.Policies;
using Octopus.Core.ShouldNeverHappen;

namespace Octopus.Core.Resources
{
    public static class MachineRpcCallRetryPolicyResourceExtensionMethods
    {
        [return: NotNullIfNotNull("source")]
        public static MachineRpcCallRetryPolicy ToMachineRpcCallRetryPolicy(this MachineRpcCallRetryPolicyResource source)
        {
            if (source == null)
            {
                ThisShouldNeverHappen.Since("2022-01-01").But($"A mapper was passed a 'null' reference ({nameof(ToMachineRpcCallRetryPolicy)}) #FixOurNullability.");
                return null!;
            }

            // Fields are copied one by one, so a property added to both types must be added here
            // and in the reverse mapper, or it is left at its default after mapping.
            return new MachineRpcCallRetryPolicy {Enabled = source.Enabled, RetryDuration = source.RetryDuration, HealthCheckRetryDuration = source.HealthCheckRetryDuration};
        }

        [return: NotNullIfNotNull("source")]
        public static MachineRpcCallRetryPolicyResource ToMachineRpcCallRetryPolicyResource(this MachineRpcCallRetryPolicy source)
        {
            if (source == null)
            {
                ThisShouldNeverHappen.Since("2022-01-01").But($"A mapper was passed a 'null' reference ({nameof(ToMachineRpcCallRetryPolicyResource)}) #FixOurNullability.");
                return null!;
            }

            return new MachineRpcCallRetryPolicyResource {Enabled = source.Enabled, RetryDuration = source.RetryDuration, HealthCheckRetryDuration = source.HealthCheckRetryDuration};
        }
    }
}
