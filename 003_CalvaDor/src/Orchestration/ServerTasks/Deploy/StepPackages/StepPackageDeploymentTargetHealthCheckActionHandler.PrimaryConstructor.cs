/*
 * Exposes step package deployment target metadata as an action handler that runs a target health
 * check through Calamari's execute-manifest command. GetCommand turns the context variables under
 * the deployment target inputs key into an Execute instruction. It embeds the resulting manifest
 * in the command and adds the tools the instruction needs. Last, it hands the target manifest
 * builder's variables to the input processor, which handles sensitive values. Whether the handler
 * shows in the step picker follows the metadata's IsAStep flag.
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

public class StepPackageDeploymentTargetHealthCheckActionHandler(
    DeploymentTargetMetadata stepPackageMetadata,
    IStepPackageInputProcessor stepPackageInputProcessor) : IVersionedActionHandler
{
    public string Id => stepPackageMetadata.Id;
    public string Version => stepPackageMetadata.Version.ToString();
    public string Launcher => stepPackageMetadata.Launcher;
    public string Name => stepPackageMetadata.Name;
    public string Description => stepPackageMetadata.Description;
    public string? Keywords => null;
    public bool Prerelease => stepPackageMetadata.Prerelease;

    /// <summary>
    /// Unlike the discovery handler, picker visibility comes from the metadata instead of being
    /// fixed to false.
    /// </summary>
    public bool ShowInStepTemplatePickerUI => stepPackageMetadata.IsAStep;
    public bool WhenInAChildStepRunInTheContextOfTheTargetMachine => false;
    public bool CanRunOnDeploymentTarget => false;
    public string ReleaseNotesUrl => stepPackageMetadata.ReleaseNotesUrl;
    public ActionHandlerCategory[] Categories => Array.Empty<ActionHandlerCategory>();
    public IEnumerable<string>? Features => null;

    public IActionHandlerCommand GetCommand(IActionHandlerContext context, ITaskLog taskLog)
    {
        taskLog.Verbose($"Using step package {Id} v{Version}.");

        var calamariCommandBuilder = context.CalamariCommand(CalamariFlavours.CalamariStandard, "execute-manifest");

        // Execute is used here, with inputs read from the deployment target inputs variable
        // instead of a discovery context.
        var instruction = InstructionFactory.Create(this, StepPackageCommand.Execute, context.Variables, "Octopus.StepPackages.DeploymentTargetInputs");
        using var instructionBuilder = new InstructionBuilder();

        instructionBuilder.WithInstruction(instruction.Launcher, instruction);

        var manifest = instructionBuilder.BuildManifest();
        calamariCommandBuilder.WithVariable("Octopus.Steps.Manifest", manifest, true);

        foreach (var tool in instruction.ToolsToInstall().EnumerateWithNoDuplicates())
        {
            calamariCommandBuilder.WithTool(tool);
        }

        // Runs after the manifest and tools are set, on the target manifest builder of the same
        // Calamari command. Any variables the processor adds therefore end up on the command that
        // is returned.
        ProcessInputs(Id, Version, calamariCommandBuilder.GetTargetManifestBuilder(), taskLog);
        return calamariCommandBuilder;
    }

    /// <summary>
    /// Passes the builder's current variables together with its WithVariable method as a callback.
    /// The processor reads the existing values and writes its results back through the builder, not
    /// into a separate collection.
    /// </summary>
    private void ProcessInputs(string id, string version, ITargetManifestBuilder builder, ILog log)
    {
        stepPackageInputProcessor.ProcessDeploymentTargetSensitiveValueInInputs(id,
            version,
            builder.Variables,
            builder.WithVariable,
            log);
    }
}
