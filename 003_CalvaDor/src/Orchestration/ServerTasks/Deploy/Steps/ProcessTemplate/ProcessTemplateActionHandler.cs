/*
 * Registers a process-template step type that is hidden from the step picker, has no categories
 * and cannot run on a deployment target. Its command is a custom action whose execution always
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.ProcessTemplate
{
    public class ProcessTemplateActionHandler : IActionHandler
    {
        public string Id { get; } = SpecialVariables.Action.ProcessTemplate.ActionTypeName;

        public string Name { get; } = "Process Template";

        public string Description { get; } = "Executes an Octopus process template.";

        public string? Keywords => null;

        public bool ShowInStepTemplatePickerUI => false;

        public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => false;
        
        public bool CanRunOnDeploymentTarget => false;

        public ActionHandlerCategory[] Categories { get; } = Array.Empty<ActionHandlerCategory>();

        public IEnumerable<string>? Features => null;

        public IActionHandlerCommand GetCommand(IActionHandlerContext context, ITaskLog taskLog)
        {
            return context.CustomActionCommand(ExecuteCommand);
        }

        /// <summary>
        /// Awaits a completed task only to keep the async signature, then throws, so it never
        /// produces a result.
        /// </summary>
        static async Task<IActionHandlerResult> ExecuteCommand(ITaskLog taskLog, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            throw new Exception("Process templates cannot be executed directly.");
        }
    }
}
