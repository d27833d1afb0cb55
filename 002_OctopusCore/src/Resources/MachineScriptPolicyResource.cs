/*
 * Script policy: a run type and the script text.
 */
namespace Octopus.Core.Resources
{
    public class MachineScriptPolicyResource
    {
        public MachineScriptPolicyRunType RunType { get; set; }

        public string ScriptBody { get; set; } = null!;
    }
}
