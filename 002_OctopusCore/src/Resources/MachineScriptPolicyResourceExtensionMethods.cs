/*
 * Maps a machine script policy between its resource form and its model form, copying ScriptBody as
 * is and translating RunType between two enums that share member names. A null source is reported
 * through ThisShouldNeverHappen and yields null.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Model.Policies;
using Octopus.Core.ShouldNeverHappen;

namespace Octopus.Core.Resources
{
    public static class MachineScriptPolicyResourceExtensionMethods
    {
        [return: NotNullIfNotNull("source")]
        public static MachineScriptPolicy ToMachineScriptPolicy(this MachineScriptPolicyResource source)
        {
            if (source == null)
            {
                ThisShouldNeverHappen.Since("2022-01-01").But($"A mapper was passed a 'null' reference ({nameof(ToMachineScriptPolicy)}) #FixOurNullability.");
                return null!;
            }

            // RunType is matched by member name, not by numeric value, so the two enums may number
            // their members differently; any value outside InheritFromDefault, Inline and
            // OnlyConnectivity, such as an integer cast to the enum, throws
            // ArgumentOutOfRangeException, and a new member needs a case here and in the reverse
            // mapper.
            return new MachineScriptPolicy
            {
                RunType = source.RunType switch
                {
                    MachineScriptPolicyRunType.InheritFromDefault => Model.Policies.MachineScriptPolicyRunType.InheritFromDefault,
                    MachineScriptPolicyRunType.Inline => Model.Policies.MachineScriptPolicyRunType.Inline,
                    MachineScriptPolicyRunType.OnlyConnectivity => Model.Policies.MachineScriptPolicyRunType.OnlyConnectivity,
                    _ => throw new ArgumentOutOfRangeException()
                },
                ScriptBody = source.ScriptBody
            };
        }

        [return: NotNullIfNotNull("source")]
        public static MachineScriptPolicyResource ToMachineScriptPolicyResource(this MachineScriptPolicy source)
        {
            if (source == null)
            {
                ThisShouldNeverHappen.Since("2022-01-01").But($"A mapper was passed a 'null' reference ({nameof(ToMachineScriptPolicyResource)}) #FixOurNullability.");
                return null!;
            }

            // Mirror of the switch in ToMachineScriptPolicy; both must list the same members, or a
            // policy that maps one way fails on the way back.
            return new MachineScriptPolicyResource
            {
                RunType = source.RunType switch
                {
                    Model.Policies.MachineScriptPolicyRunType.InheritFromDefault => MachineScriptPolicyRunType.InheritFromDefault,
                    Model.Policies.MachineScriptPolicyRunType.Inline => MachineScriptPolicyRunType.Inline,
                    Model.Policies.MachineScriptPolicyRunType.OnlyConnectivity => MachineScriptPolicyRunType.OnlyConnectivity,
                    _ => throw new ArgumentOutOfRangeException()
                },
                ScriptBody = source.ScriptBody
            };
        }
    }
}
