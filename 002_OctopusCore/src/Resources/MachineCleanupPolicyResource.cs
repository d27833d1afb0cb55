/*
 * Defines the API-facing machine cleanup policy resource and converts it to and from the
 * model-layer MachineCleanupPolicy. Each direction maps the deletion behavior enum member by
 * member and copies the elapsed time span unchanged. A null input is reported through
 * ThisShouldNeverHappen and yields null; a behavior outside the two known members throws
 * ArgumentOutOfRangeException.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Model.Policies;
using Octopus.Core.ShouldNeverHappen;

namespace Octopus.Core.Resources
{
    public class MachineCleanupPolicyResource
    {
        public DeleteMachinesBehavior DeleteMachinesBehavior { get; set; }

        /// <summary>
        /// Defaults to one hour when a resource is created without setting this value.
        /// </summary>
        public TimeSpan DeleteMachinesElapsedTimeSpan { get; set; } = TimeSpan.FromHours(1);
    }

    public static class MachineCleanupPolicyResourceExtensionMethods
    {
        /// <summary>
        /// NotNullIfNotNull lets nullable analysis treat the result as non-null whenever the
        /// argument is non-null.
        /// </summary>
        [return: NotNullIfNotNull(nameof(source))]
        public static MachineCleanupPolicy? ToMachineCleanupPolicy(this MachineCleanupPolicyResource? source)
        {
            if (source == null)
            {
                ThisShouldNeverHappen.Since("2022-01-01")
                    .But("A mapper was passed a 'null' reference (ToMachineCleanupPolicy) #FixOurNullability.");
                return null;
            }

            // Members are matched by name, not cast, so a member added to either enum without a
            // matching arm makes conversion throw instead of passing a mismatched value.
            return new MachineCleanupPolicy
            {
                DeleteMachinesBehavior = source.DeleteMachinesBehavior switch
                {
                    Resources.DeleteMachinesBehavior.DoNotDelete => Model.Policies.DeleteMachinesBehavior.DoNotDelete,
                    Resources.DeleteMachinesBehavior.DeleteUnavailableMachines => Model.Policies.DeleteMachinesBehavior.DeleteUnavailableMachines,
                    _ => throw new ArgumentOutOfRangeException()
                },
            DeleteMachinesElapsedTimeSpan = source.DeleteMachinesElapsedTimeSpan
            };
        }

        [return: NotNullIfNotNull(nameof(source))]
        public static MachineCleanupPolicyResource? ToMachineCleanupPolicyResource(this MachineCleanupPolicy? source)
        {
            if (source == null)
            {
                ThisShouldNeverHappen.Since("2022-01-01")
                    .But("A mapper was passed a 'null' reference (ToMachineCleanupPolicyResource) #FixOurNullability.");
                return null;
            }

            // Inverse of ToMachineCleanupPolicy; the two switches must stay in step so a round
            // trip keeps the same behavior and time span.
            return new MachineCleanupPolicyResource
            {
                DeleteMachinesBehavior = source.DeleteMachinesBehavior switch
                {
                    Model.Policies.DeleteMachinesBehavior.DoNotDelete => Resources.DeleteMachinesBehavior.DoNotDelete,
                    Model.Policies.DeleteMachinesBehavior.DeleteUnavailableMachines => Resources.DeleteMachinesBehavior.DeleteUnavailableMachines,
                    _ => throw new ArgumentOutOfRangeException()
                },
                DeleteMachinesElapsedTimeSpan = source.DeleteMachinesElapsedTimeSpan
            };
        }
    }
}
