/*
 * Builds offline-drop output for Calamari commands by writing each call's variables into a file
 * and appending a run-tool command to a batch that is shared by all calls on the instance.
 * ExecuteCalamari resolves the Calamari and tool packages, merges the manifest, extra and tool
 * variables, and turns arguments that point inside the drop directory into relative paths. It then
 * chooses the variables-file extension and encryption from the endpoint password and adds that
 * file and a matching "variables" argument before appending the command. Uploads and raw scripts
 * are refused.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Halibut;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.Extensions;
using Octopus.Core.Orchestration.Targets.Scripting;
using Octopus.Data.Model;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionContainers;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.BootstrapperScriptGenerators;
using CalvaDor.Orchestration.ServerTasks.Deploy.DeploymentPackage;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps;
using CalvaDor.Orchestration.Targets.OfflineDrop;
using CalvaDor.Orchestration.Targets.Scripting;
using Octopus.Shared;
using Octopus.Shared.Security;
using Octopus.Shared.Util;
using Octopus.Tentacle.Contracts;
using Octopus.Variables;
using Octostache;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Deferred;

public class FROZEN_DeferredExecutor : IExecutor
{
#region Factory

    /// <summary>
    /// Carries only the per-target values. The file system, factories and toggle must come from
    /// whatever builds the delegate.
    /// </summary>
    public delegate FROZEN_DeferredExecutor Factory(string targetId, string targetName, ExecutionsOfflineDropEndpoint endpoint);
#endregion
    /// <summary>
    /// Used when an encryption password is present, so the file name tells apart encrypted content
    /// from plain JSON, which gets ".json".
    /// </summary>
    const string SensitiveVariablesFileExtension = ".secret";
    const string OutputVariablesFileExtension = ".json";

    private readonly FROZEN_OfflineDropBatch offlineDropBatch;
    private readonly ExecutionsOfflineDropEndpoint endpoint;
    private readonly IDeploymentPackageResolverFactory deploymentPackageResolverFactory;
    private readonly OctoDiffToolingFeatureToggle octoDiffToolingFeatureToggle;
    private readonly IOctopusFileSystem fileSystem;

    public FROZEN_DeferredExecutor(string targetId, string targetName, ExecutionsOfflineDropEndpoint endpoint,
        FROZEN_OfflineDropTargetFactory offlineDropTargetFactory, IOctopusFileSystem fileSystem, IDeploymentPackageResolverFactory deploymentPackageResolverFactory, OctoDiffToolingFeatureToggle octoDiffToolingFeatureToggle)
    {
        // Created once per instance, so every ExecuteCalamari call appends to the same batch.
        offlineDropBatch = offlineDropTargetFactory.CreateBatch(targetId, endpoint);
        this.endpoint = endpoint;
        this.fileSystem = fileSystem;
        this.deploymentPackageResolverFactory = deploymentPackageResolverFactory;
        this.octoDiffToolingFeatureToggle = octoDiffToolingFeatureToggle;
        TargetName = targetName;
    }

    public string TargetName { get; }

    public async Task<UploadResult> UploadFile(string fileName, DataStream package, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        await Task.CompletedTask; // keep til we need an async await
        throw new NotSupportedException();
    }

    public async Task<IActionHandlerResult> ExecuteRawScript(ScriptCollection scripts, IReadOnlyList<ScriptFile> files,
        bool isRaw, ITaskLog taskLog, CancellationToken cancellationToken,
        ScriptOutputActionHandler scriptOutputActionHandler, TimeSpan? isolationMutexTimeout = null,
        ExecutionIsolation isolationLevel = ExecutionIsolation.None, string? kubernetesScriptPodServiceAccountName = null)
    {
        await Task.CompletedTask; // keep til we need an async await
        throw new ControlledFailureException("Cannot run raw scripts on offline-drop endpoints");
    }

    public async Task<IActionHandlerResult> ExecuteCalamari(
        CalamariFlavour flavour,
        string calamariCommand,
        IReadOnlyList<Argument> calamariArguments,
        IReadOnlyList<ScriptFile> files,
        IReadOnlyList<IDeploymentTool> deploymentTools,
        VariableCollection extraVariables,
        TargetManifest targetManifest,
        CalamariPlatformConstraint calamariPlatformConstraint,
        TimeSpan? mutexTimeout,
        string? mutexName,
        ITaskLog taskLog,
        ActionContainerDetails actionContainerDetails,
        ScriptOutputActionHandler scriptOutputActionHandler,
        CancellationToken cancellationToken)
    {
        // Both the tool platform and the following argument are passed as null.
        var packages = deploymentPackageResolverFactory.Create().ResolveAll(
            flavour, deploymentTools, toolPlatform: null,
            null,
            calamariPlatformConstraint,
            taskLog);

        // Tool variables are always gathered with the PowerShell bootstrapper generator, whatever
        // the target's platform.
        var platformSpecificVariables = ToolsVariableGatherer.Gather(new PowerShellBootstrapperScriptGenerator(octoDiffToolingFeatureToggle), packages.Tools);

        // The merged, immutable set is what picks the drop directory and is passed to the appended
        // command.
        var variables = targetManifest.GetVariables()
            .Set(extraVariables)
            .Set(platformSpecificVariables)
            .Immutable();

        var dropDirectory = offlineDropBatch.ExecutionDirectory(variables);

        // Copied so the variables file can be added without changing the caller's list.
        var scriptFiles = files.ToList();
        // Example: with dropDirectory "C:\Drop\R1", the value "C:\Drop\R1\pkg\a.nupkg" becomes
        // "\pkg\a.nupkg" after Substring and "pkg\a.nupkg" after TrimStart. Null values and values
        // outside the directory pass through unchanged.
        var scriptFileArguments = calamariArguments
            .Select(a =>
                a.Value != null && a.Value.StartsWith(dropDirectory)
                    ? new Argument(a.Name, a.Value.Substring(dropDirectory.Length).TrimStart('\\'))
                    : a).ToList();

        // variables
        var encryptionPassword = GetEncryptionPassword(targetManifest); // might be empty

        var machineName = variables.Get(Octopus.Variables.Special.SpecialVariables.Machine.Name);
        var projectName = variables.Get(Octopus.Variables.Special.SpecialVariables.Project.Name);
        var actionName = variables.Get(Octopus.Variables.Special.SpecialVariables.Action.Name);

        // This one flag decides both the file extension and, through the same empty check, whether
        // the JSON is encrypted, so the extension always matches the content.
        var containsSensitiveVariables = !string.IsNullOrEmpty(encryptionPassword);

        var variablesFileName = FROZEN_OfflineDropHelper.GetVariablesFileName(fileSystem, machineName, projectName, actionName,
            containsSensitiveVariables
                ? SensitiveVariablesFileExtension
                : OutputVariablesFileExtension);

        // Adds the "variables" argument to scriptFileArguments and the file to scriptFiles, and
        // also adds the tool variables to extraVariables.
        WriteVariablesToScriptFile(Path.Combine("Variables", variablesFileName), encryptionPassword, extraVariables, targetManifest, platformSpecificVariables, scriptFileArguments, scriptFiles);

        // The arguments and files passed here already include the variables file added above.
        await offlineDropBatch.AppendRunToolCommand(packages.Calamari, calamariCommand, scriptFileArguments, scriptFiles, targetManifest, packages.Tools, variables, taskLog, cancellationToken);

        // Returns exit code 0 as soon as the command has been appended to the batch.
        return ScriptActionHandlerResult.FromScriptResult(ScriptResult.FromCompletedProcess(0));
    }

    string? GetEncryptionPassword(TargetManifest targetManifest)
    {
        // A missing password object gives null through the null-conditional access.
        var encryptionPassword = endpoint.SensitiveVariablesEncryptionPassword?.Value.NullIfNullOrEmpty();
        // Fails only when there is no password and the manifest has sensitive variables. Without
        // sensitive variables, a null password is returned and the variables are written as plain
        // JSON.
        if (encryptionPassword == null && targetManifest.HasSensitiveVariables)
        {
            throw new ControlledFailureException("This project contains sensitive-variables, but your offline-drop target does not have an encryption password set. Please set the encryption password on your offline-drop target and try this deployment again.");
        }

        return encryptionPassword;
    }

    /// <summary>
    /// Changes three of its inputs in place: extraVariables gains the tool variables, arguments
    /// gains "variables", and scriptFiles gains the file. Only Item1 of the gathered execution and
    /// target variables is serialised.
    /// </summary>
    static void WriteVariablesToScriptFile(string variablesFilePath, string? encryptionPassword, VariableCollection extraVariables, TargetManifest targetManifest, VariableDictionary platformSpecificVariables, List<Argument> arguments, List<ScriptFile> scriptFiles)
    {
        extraVariables.AddOrReplaceRange(platformSpecificVariables.Select(kvp => new VariableDeclaration(kvp.Key, new PropertyValue(kvp.Value))).ToList());

        var variablesJson = CalamariExecutionVariableCollectionExtensionMethods.GetExecutionAndTargetVariables(
                targetManifest, extraVariables).Item1
            .ToJsonString();

        arguments.Add(new Argument("variables", variablesFilePath));

        // A non-empty password stores AES-encrypted bytes of the JSON, and otherwise the JSON
        // string is stored as is.
        scriptFiles.Add(
            new ScriptFile(variablesFilePath,
                !string.IsNullOrEmpty(encryptionPassword)
                    ? DataStream.FromBytes(new AesEncryption(encryptionPassword).Encrypt(variablesJson))
                    : DataStream.FromString(variablesJson)));
    }

    /// <summary>
    /// Nothing is released, and the batch and file system are left untouched.
    /// </summary>
    public void Dispose()
    {
    }
}
