/*
 * Exposes a deployment target's discovery metadata as an action handler whose command runs
 * Calamari's execute-manifest with one Discover instruction. The identity properties are read from
 * the metadata passed to the constructor, and the handler is never shown in the step picker.
 * GetCommand builds the instruction from the context variables and wraps it in a manifest. It
 * passes that manifest to Calamari as a variable, then adds each tool the instruction asks for.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Octopus.Core.StepPackages;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.CommandBuilders;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages;

public class StepPackageDeploymentTargetDiscoveryActionHandler(
    DeploymentTargetMetadata deploymentTargetMetadata) : IVersionedActionHandler
{
    public string Id => deploymentTargetMetadata.Id;
    public string Version => deploymentTargetMetadata.Version.ToString();
    public string Launcher => deploymentTargetMetadata.Launcher;
    public string Name => deploymentTargetMetadata.Name;
    public string Description => deploymentTargetMetadata.Description;
    public string? Keywords => null;
    public bool Prerelease => deploymentTargetMetadata.Prerelease;

    /// <summary>
    /// Hard-coded to false, unlike the health check handler, which takes this value from the
    /// metadata's IsAStep flag.
    /// </summary>
    public bool ShowInStepTemplatePickerUI => false;
    public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => false;
    public bool CanRunOnDeploymentTarget => false;
    public string ReleaseNotesUrl => deploymentTargetMetadata.ReleaseNotesUrl;
    public ActionHandlerCategory[] Categories => Array.Empty<ActionHandlerCategory>();
    public IEnumerable<string>? Features => null;

    public IActionHandlerCommand GetCommand(IActionHandlerContext context, ITaskLog taskLog)
    {
        taskLog.Verbose($"Using step package {Id} v{Version}.");

        var calamariCommandBuilder = context.CalamariCommand(CalamariFlavours.CalamariStandard, "execute-manifest");

        // The command kind is Discover rather than Execute. The last argument names the variable
        // that supplies the target discovery context.
        var instruction = InstructionFactory.Create(this, StepPackageCommand.Discover, context.Variables, "Octopus.TargetDiscovery.Context");
        // The builder is disposed when GetCommand returns, so the manifest has to be built inside
        // this method.
        using var instructionBuilder = new InstructionBuilder();

        // The instruction is registered under its own launcher, so the manifest holds exactly one
        // instruction.
        instructionBuilder.WithInstruction(instruction.Launcher, instruction);

        var manifest = instructionBuilder.BuildManifest();
        calamariCommandBuilder.WithVariable("Octopus.Steps.Manifest", manifest, true);

        // A tool that appears more than once in the instruction's list is meant to be added to the
        // command only once.
        foreach (var tool in instruction.ToolsToInstall().EnumerateWithNoDuplicates())
        {
            calamariCommandBuilder.WithTool(tool);
        }

        // The Calamari builder itself is the returned command, carrying the manifest variable and
        // the tools.
        return calamariCommandBuilder;
    }
}
