/*
 * Converts a machine health-check policy between its resource and model forms. The cron
 * expression, cron timezone and interval are copied directly, the check type enum is mapped member
 * by member, and the Bash and PowerShell script sub-policies go through the ToMachineScriptPolicy
 * and ToMachineScriptPolicyResource extension mappers. As in the other policy mappers, a null
 * source is reported through ThisShouldNeverHappen and yields null, and an unknown check type
 * throws ArgumentOutOfRangeException.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Model.Policies;
using Octopus.Core.ShouldNeverHappen;

namespace Octopus.Core.Resources
{
    public static class MachineHealthCheckPolicyResourceExtensionMethods
    {
        [return: NotNullIfNotNull(nameof(source))]
        public static MachineHealthCheckPolicy? ToMachineHealthCheckPolicy(this MachineHealthCheckPolicyResource? source)
        {
            if (source == null)
            {
                ThisShouldNeverHappen.Since("2022-01-01").But("A mapper was passed a 'null' reference (ToMachineHealthCheckPolicy) #FixOurNullability.");
                return null;
            }

            return new MachineHealthCheckPolicy
            {
                BashHealthCheckPolicy = source.BashHealthCheckPolicy.ToMachineScriptPolicy(),
                HealthCheckCron = source.HealthCheckCron,
                HealthCheckCronTimezone = source.HealthCheckCronTimezone,
                HealthCheckInterval = source.HealthCheckInterval,
                HealthCheckType = source.HealthCheckType switch
                {
                    Resources.HealthCheckType.RunScript => Model.Policies.HealthCheckType.RunScript,
                    Resources.HealthCheckType.OnlyConnectivity => Model.Policies.HealthCheckType.OnlyConnectivity,
                    _ => throw new ArgumentOutOfRangeException()
                },
                PowerShellHealthCheckPolicy = source.PowerShellHealthCheckPolicy.ToMachineScriptPolicy()
            };
        }

        [return: NotNullIfNotNull(nameof(source))]
        public static MachineHealthCheckPolicyResource? ToMachineHealthCheckPolicyResource(this MachineHealthCheckPolicy? source)
        {
            if (source == null)
            {
                ThisShouldNeverHappen.Since("2022-01-01").But("A mapper was passed a 'null' reference (ToMachineHealthCheckPolicyResource) #FixOurNullability.");
                return null;
            }

            // Sets the same fields as ToMachineHealthCheckPolicy in reverse; a new field must be
            // added to both methods to survive a round trip.
            return new MachineHealthCheckPolicyResource
            {
                BashHealthCheckPolicy = source.BashHealthCheckPolicy.ToMachineScriptPolicyResource(),
                HealthCheckCron = source.HealthCheckCron,
                HealthCheckCronTimezone = source.HealthCheckCronTimezone,
                HealthCheckInterval = source.HealthCheckInterval,
                HealthCheckType = source.HealthCheckType switch
                {
                    Model.Policies.HealthCheckType.RunScript => Resources.HealthCheckType.RunScript,
                    Model.Policies.HealthCheckType.OnlyConnectivity => Resources.HealthCheckType.OnlyConnectivity,
                    _ => throw new ArgumentOutOfRangeException()
                },
                PowerShellHealthCheckPolicy = source.PowerShellHealthCheckPolicy.ToMachineScriptPolicyResource()
            };
        }
    }
}
