/*
 * Chooses where a machine policy script comes from, inherited or inline; the third member is
 * marked obsolete.
 */
using System;

namespace Octopus.Core.Model.Policies
{
    public enum MachineScriptPolicyRunType
    {
        InheritFromDefault,
        Inline,
        [Obsolete("The connectivity setting is now configured per MachineHealthCheckPolicy using the property HealthCheckType")]
        OnlyConnectivity
    }
}
