/*
 * Base for instructions that run a named command with typed inputs through Calamari. The launcher
 * is always a new Calamari tool, and it is the only tool this base asks to install.
 */
using System.Collections.Generic;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages
{
    public abstract class CalamariInstruction<TInputs> : Instruction
    {
        protected CalamariInstruction(
            string command,
            TInputs inputs) : base(new CalamariDeploymentTool())
        {
            this.Command = command;
            this.Inputs = inputs;
        }

        public string Command { get; }
        public TInputs Inputs { get; }

        public override IEnumerable<PlatformAwareDeploymentTool> ToolsToInstall()
        {
            return [ LauncherTool ];
        }
    }
}
