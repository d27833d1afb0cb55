/*
 * Registers a process-template action type that is hidden from the step template picker, has no
 * categories and does not run on a deployment target. Its command is a custom action that always
 * throws, so a process template that reaches execution stops with an error instead of doing work.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Extensibility.Actions.CalamariProviders;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using Octopus.Variables.Special;
using IActionHandler = CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.IActionHandler;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.ProcessTemplate;

public class ProcessTemplateActionHandler : IActionHandler
{
    public string Id => SpecialVariables.Action.ProcessTemplate.ActionTypeName;
    public string Name => "Process Template";
    public string Description => "Executes an Octopus process template.";
    public string? Keywords => null;
    public bool ShowInStepTemplatePickerUI => false;
    public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => false;
    public bool CanRunOnDeploymentTarget => false;
    public ActionHandlerCategory[] Categories
        => Array.Empty<ActionHandlerCategory>();

    public IEnumerable<string> Features => null;

    public IActionHandlerCommand GetCommand(IActionHandlerContext context, ITaskLog taskLog)
    {
        return context.CustomActionCommand(ExecuteCommand);
    }

    static async Task<IActionHandlerResult> ExecuteCommand(ITaskLog taskLog, CancellationToken _)
    {
        // Awaiting a completed task makes this a true async method. Because of that, the exception
        // below is carried by the returned task rather than thrown when the method is called.
        await Task.CompletedTask;
        throw new Exception("Process templates cannot be executed directly.");
    }
}
