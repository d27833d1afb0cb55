/*
 * Holds a machine script policy's run type together with the script body text it carries.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Data.Resources.Attributes;

namespace Octopus.Core.Resources
{
    public class MachineScriptPolicy
    {
        public MachineScriptPolicyRunType RunType { get; set; }
        public string ScriptBody { get; set; }
    }
}
