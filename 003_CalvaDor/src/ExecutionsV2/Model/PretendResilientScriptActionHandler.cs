/*
 * Describes a script action handler whose Id puts "Resilient." in front of the built-in script
 * action type name. It is hidden from the step template picker and may run on a deployment target.
 * It supplies only metadata and builds no command.
 */
#nullable enable

using System;
using System.Collections.Generic;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Variables.Special;

namespace CalvaDor.ExecutionsV2.Model
{
    public class PretendResilientScriptActionHandler : IActionHandler
    {
        /// <summary>
        /// The prefix keeps this Id apart from the plain script action type name it is built from.
        /// </summary>
        public string Id => "Resilient." + SpecialVariables.Action.Script.ActionTypeName;
        public string Name => "Run a Script";
        public string Description => "Runs a PowerShell, Bash, C#, or Python script.";
        public string? Keywords => null;
        public bool ShowInStepTemplatePickerUI => false;
        public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => true;
        public bool CanRunOnDeploymentTarget => true;
        public ActionHandlerCategory[] Categories => Array.Empty<ActionHandlerCategory>();
        public IEnumerable<string>? Features => null;

        // The resilient executions run the script themselves, so this handler hands out no command.
        public IActionHandlerCommand? GetCommand(IActionHandlerContext context, ITaskLog taskLog) => null;
    }
}
