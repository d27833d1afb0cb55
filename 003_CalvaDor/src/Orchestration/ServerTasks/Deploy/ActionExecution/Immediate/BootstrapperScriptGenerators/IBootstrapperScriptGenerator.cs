/*
 * Per-platform generator of bootstrap scripts. It exposes its name, tools platform, the platform
 * and common variable file names, and the tool extraction strategy to use. It produces script
 * collections for prechecks, for running a tool with Calamari and OctoDiff package versions, and
 * for checking that a package is present. It also maps package versions to folders and deployment
 * tool versions to module paths.
 */
using System.Collections.Generic;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.ToolExtraction;
using CalvaDor.Orchestration.ServerTasks.Deploy.DeploymentPackage;
using CalvaDor.Orchestration.ServerTasks.Deploy.StepPackages;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.BootstrapperScriptGenerators
{
    public interface IBootstrapperScriptGenerator
    {
        string Name { get; }
        string ToolsPlatform { get; }
        string PlatformVariablesFilename { get; }
        string CommonVariablesFilename { get; }
        IToolExtractionStrategy ToolExtractionStrategy { get; }

        ScriptCollection ForPrechecks();

        /// <summary>
        /// customCalamariExecutable, actionContainer, executionTargetDetails and dockerBuildCommand
        /// all go into the same tool-execution scripts as the Calamari command and arguments.
        /// </summary>
        ScriptCollection ForToolExecution(CalamariPackageVersion calamari,
            OctoDiffPackageVersion octoDiff,
            string toolCommand,
            IReadOnlyList<Argument> calamariArguments,
            IReadOnlyList<DeploymentToolPackageVersion> tools,
            string customCalamariExecutable,
            ActionContainerDetails actionContainer,
            ExecutionTargetDetails executionTargetDetails,
            string dockerBuildCommand);

        /// <summary>
        /// usage picks which form of folder to return: one to add to variables, or one to write
        /// directly into script text.
        /// </summary>
        string GetPackageFolder(IDeploymentPackageVersion packageVer, PackageFolderUsage usage);

        ScriptCollection GetPackageCheckFragment(IDeploymentPackageVersion packageVer);
        IReadOnlyList<string> GetModulePaths(DeploymentToolPackageVersion deploymentToolPackageVersion);
    }

    /// <summary>
    /// Tells GetPackageFolder where the returned folder path will be used.
    /// </summary>
    public enum PackageFolderUsage
    {
        AddingToVariables,
        InliningInScript
    }
}
