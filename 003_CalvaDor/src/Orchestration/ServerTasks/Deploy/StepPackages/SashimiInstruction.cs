/*
 * Instruction launched by the sashimi tool with a command string; the launcher is the only tool it
 * asks to install.
 */
using System.Collections.Generic;
namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages
{
    public class SashimiInstruction : Instruction
    {
        public SashimiInstruction(string command) : base(new SashimiDeploymentTool())
        {
            Command = command;
        }

        public string Command { get; }

        public override IEnumerable<PlatformAwareDeploymentTool> ToolsToInstall()
        {
            return [LauncherTool];
        }
    }
}
