/*
 * Chooses how a machine script policy runs: inherited from the default, inline, or the obsolete
 * connectivity-only value.
 */
using System;

namespace Octopus.Core.Resources
{
    public enum MachineScriptPolicyRunType
    {
        InheritFromDefault,
        Inline,
        [Obsolete(
            "The connectivity setting is now configured per MachineHealthCheckPolicyResource using the property HealthCheckType")]
        OnlyConnectivity,
    }
}
