/*
 * Defines the API-facing machine connectivity policy resource and converts it to and from the
 * model-layer MachineConnectivityPolicy. Its single field is a behavior enum, mapped member by
 * member between the resource and model versions of that enum, with the two directions mirroring
 * each other. Null input is reported through ThisShouldNeverHappen and returns null; an unmapped
 * enum value throws ArgumentOutOfRangeException.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Model.Policies;
using Octopus.Core.ShouldNeverHappen;

namespace Octopus.Core.Resources
{
    public class MachineConnectivityPolicyResource
    {
        /// <summary>
        /// An unset value is the enum's zero value; conversion to the model succeeds only if that
        /// value is ExpectedToBeOnline or MayBeOfflineAndCanBeSkipped.
        /// </summary>
        public MachineConnectivityBehavior MachineConnectivityBehavior { get; set; }
    }

    public static class MachineConnectivityPolicyResourceExtensionMethods
    {
        /// <summary>
        /// Returning null lets callers continue after the null has been reported; the attribute
        /// tells nullable analysis the result is non-null for non-null input.
        /// </summary>
        [return: NotNullIfNotNull(nameof(source))]
        public static MachineConnectivityPolicy? ToMachineConnectivityPolicy(this MachineConnectivityPolicyResource? source)
        {
            if (source == null)
            {
                ThisShouldNeverHappen.Since("2022-01-01")
                    .But("A mapper was passed a 'null' reference (ToMachineConnectivityPolicy) #FixOurNullability.");
                return null;
            }

            return new MachineConnectivityPolicy
            {
                MachineConnectivityBehavior = source.MachineConnectivityBehavior switch
                {
                    Resources.MachineConnectivityBehavior.ExpectedToBeOnline => Model.Policies.MachineConnectivityBehavior.ExpectedToBeOnline,
                    Resources.MachineConnectivityBehavior.MayBeOfflineAndCanBeSkipped => Model.Policies.MachineConnectivityBehavior.MayBeOfflineAndCanBeSkipped,
                    _ => throw new ArgumentOutOfRangeException()
                }
            };
        }
        
        /// <summary>
        /// Inverse of ToMachineConnectivityPolicy; a round trip returns the same behavior for both
        /// known members.
        /// </summary>
        [return: NotNullIfNotNull(nameof(source))]
        public static MachineConnectivityPolicyResource? ToMachineConnectivityPolicyResource(this MachineConnectivityPolicy? source)
        {
            if (source == null)
            {
                ThisShouldNeverHappen.Since("2022-01-01")
                    .But("A mapper was passed a 'null' reference (ToMachineConnectivityPolicyResource) #FixOurNullability.");
                return null;
            }

            return new MachineConnectivityPolicyResource
            {
                MachineConnectivityBehavior = source.MachineConnectivityBehavior switch
                {
                    Model.Policies.MachineConnectivityBehavior.ExpectedToBeOnline => Resources.MachineConnectivityBehavior.ExpectedToBeOnline,
                    Model.Policies.MachineConnectivityBehavior.MayBeOfflineAndCanBeSkipped => Resources.MachineConnectivityBehavior.MayBeOfflineAndCanBeSkipped,
                    _ => throw new ArgumentOutOfRangeException()
                }
            };
        }
    }
}
