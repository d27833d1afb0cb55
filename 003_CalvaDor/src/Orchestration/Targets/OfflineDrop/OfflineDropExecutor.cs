/*
 * Prepares an offline-deploy drop for one Calamari run. It resolves the Calamari and tool
 * packages, merges the target, extra and tool variables, and writes a variables file that is
 * AES-encrypted when the target has a password. It then asks an operation executor to drop the
 * packages, the script files and a PowerShell/cmd launcher into the batch's execution directory.
 * ExecuteCalamari drives the sequence: the variables file first, then AppendRunToolCommand, then
 * ContinueAfterAppendingRunToolCommand, which records a deployment journal entry. Each step
 * returns a Result and hands the first error back unchanged. If any operation is still executing,
 * the journal step is skipped, leaving the public ContinueAfterAppendingRunToolCommand to be
 * called separately.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Halibut;
using NodaTime;
using Octopus.Core.Extensions;
using Octopus.Diagnostics;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.OfflineDrop;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Calamari;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.DeploymentTools;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.CommandBuilders;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.Immediate.BootstrapperScriptGenerators;
using CalvaDor.Orchestration.ServerTasks.Deploy.DeploymentPackage;
using CalvaDor.Orchestration.Targets.OfflineDrop.Journal;
using Octopus.Shared;
using Octopus.Shared.Scripts;
using Octopus.Shared.Security;
using Octopus.Shared.Util;
using Octopus.Tentacle.Contracts;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octostache;
using Argument = CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders.Argument;

namespace CalvaDor.Orchestration.Targets.OfflineDrop
{
    /// <summary>
    /// Keeps no per-run state of its own: every directory, mutex name and password comes from the
    /// batch, so the same batch and variables always yield the same paths across calls.
    /// </summary>
    public class OfflineDropExecutor
    {
        /// <summary>
        /// Does each physical step (dropping tool packages, writing script, command and journal
        /// files); each call returns an operation that may report it is still executing.
        /// </summary>
        readonly IOfflineDropOperationExecutor operationExecutor;
        /// <summary>
        /// Supplies the execution directory, project executions directory, applications and working
        /// directories, mutex names and the target's encryption password.
        /// </summary>
        readonly OfflineDropBatch offlineDropBatch;
        /// <summary>
        /// Supplies the instant recorded, converted to UTC, in each journal entry.
        /// </summary>
        readonly IClock clock;

        /// <summary>
        /// Used for the variables file when an encryption password is set; the generated preamble
        /// checks for any Variables\*.secret file to decide whether it needs a password.
        /// </summary>
        const string SensitiveVariablesFileExtension = ".secret";
        /// <summary>
        /// Used for the variables file when no password is set, so its JSON is written unencrypted.
        /// </summary>
        const string OutputVariablesFileExtension = ".json";
        /// <summary>
        /// Extension of the per-command file that the generated script writes collected output
        /// variables to before a Calamari call and deletes after it.
        /// </summary>
        const string AppendCommandOutputVariablesFileExtension = ".output";

        public OfflineDropExecutor(OfflineDropBatch offlineDropBatch, IOfflineDropOperationExecutor operationExecutor, IClock clock)
        {
            this.operationExecutor = operationExecutor;
            this.offlineDropBatch = offlineDropBatch;
            this.clock = clock;
        }

        /// <summary>
        /// On the completed path only the journal operation is returned; the operations from the
        /// append step are returned only when one of them is still executing.
        /// </summary>
        public async Task<Result<List<OfflineDropOperation>>> ExecuteCalamari(string executeCalamariId,
            CalamariFlavour flavour,
            string calamariCommand,
            IReadOnlyList<Argument> calamariArguments,
            IReadOnlyList<ScriptFile> files,
            IReadOnlyList<IDeploymentTool> deploymentTools,
            VariableCollection extraVariables,
            TargetManifest targetManifest,
            CalamariPlatformConstraint calamariPlatformConstraint,
            ITaskLog taskLog,
            IDeploymentPackageResolverFactory deploymentPackageResolverFactory,
            OctoDiffToolingFeatureToggle octoDiffToolingFeatureToggle,
            CancellationToken cancellationToken)
        {
            // resolvedPackages provides both the Calamari package used for the launcher and the
            // tool packages that are dropped beside it.
            var resolvedPackages = deploymentPackageResolverFactory.Create().ResolveAll(flavour, deploymentTools, null, null, calamariPlatformConstraint, taskLog);
            // The PowerShell generator matches the PowerShell launcher that AppendCommand writes.
            var platformSpecificVariables = ToolsVariableGatherer.Gather(new PowerShellBootstrapperScriptGenerator(octoDiffToolingFeatureToggle), resolvedPackages.Tools);
            // The merged set is used for directory and name lookups; the JSON variables file
            // itself is built separately in WriteVariablesToScriptFile.
            var allVariables = targetManifest.GetVariables().Set(extraVariables).Set(platformSpecificVariables).Immutable();

            // The execution directory is derived from variables, and AppendRunToolCommand and
            // AppendCommand derive it again the same way, so the three must agree for files to
            // land together.
            var executionDirectoryResult = offlineDropBatch.ExecutionDirectory(allVariables);
            if (executionDirectoryResult.HasError)
            {
                return executionDirectoryResult.ToErrorResult<List<OfflineDropOperation>>();
            }

            var dropDirectory = executionDirectoryResult.Value;

            var scriptFiles = files.ToList();
            // Argument values under the drop directory are made relative because the generated
            // script sets its location to its own folder first; e.g. with dropDirectory
            // C:\Drops\A, the value C:\Drops\A\Scripts\x.ps1 becomes Scripts\x.ps1. Null values
            // and other paths pass through unchanged.
            var calamariArgs = calamariArguments
                               .Select(a =>
                                           a.Value?.StartsWith(dropDirectory) == true
                                               ? new Argument(a.Name, a.Value[dropDirectory.Length..].TrimStart('\\'))
                                               : a)
                               .ToList();

            // Fails only when the project has sensitive variables and the target has no password;
            // otherwise the value may be null.
            var encryptionPasswordResult = GetEncryptionPassword(targetManifest);
            if (encryptionPasswordResult.HasError)
            {
                return encryptionPasswordResult.ToErrorResult<List<OfflineDropOperation>>();
            }

            var encryptionPassword = encryptionPasswordResult.Value;

            var machineName = allVariables.Get(SpecialVariables.Machine.Name);
            var projectName = allVariables.Get(SpecialVariables.Project.Name);
            var actionName = allVariables.Get(SpecialVariables.Action.Name);

            // A non-empty password selects the encrypted .secret file; otherwise the variables go
            // out as plain .json.
            var sensitiveVariablesAvailable = !string.IsNullOrEmpty(encryptionPassword);
            var filenameExtension = sensitiveVariablesAvailable ? SensitiveVariablesFileExtension : OutputVariablesFileExtension;
            var variablesFileNameResult = OfflineDropHelper.GetVariablesFileName(machineName, projectName, actionName, filenameExtension);
            if (variablesFileNameResult.HasError)
            {
                return variablesFileNameResult.ToErrorResult<List<OfflineDropOperation>>();
            }

            // This relative path is both where the file is written under the execution directory
            // and the value of the variables argument.
            var variablesFilePath = Path.Combine("Variables", variablesFileNameResult.Value);
            // Adds to calamariArgs and scriptFiles in place and changes extraVariables, so it must
            // run before AppendRunToolCommand reads those lists.
            WriteVariablesToScriptFile(variablesFilePath, encryptionPassword, extraVariables, targetManifest, platformSpecificVariables, calamariArgs, scriptFiles);

            var operationResult = await AppendRunToolCommand(executeCalamariId,
                                                             resolvedPackages.Calamari,
                                                             calamariCommand,
                                                             calamariArgs,
                                                             scriptFiles,
                                                             targetManifest,
                                                             resolvedPackages.Tools,
                                                             allVariables,
                                                             taskLog,
                                                             cancellationToken);
            // A still-executing operation means the drop is not finished, so the journal is not
            // written and the operations go back to the caller as they are.
            if (operationResult.HasError || operationResult.Value.Any(r => r.IsExecuting))
            {
                return operationResult;
            }

            return await ContinueAfterAppendingRunToolCommand(targetManifest, taskLog, cancellationToken);
        }

        /// <summary>
        /// Folds the tool variables into extraVariables, serialises the execution variables to
        /// JSON, adds a variables argument, and adds the file as bytes encrypted with the password
        /// when one is set, or as plain text otherwise.
        /// </summary>
        static void WriteVariablesToScriptFile(string variablesFilePath,
                                               string? encryptionPassword,
                                               VariableCollection extraVariables,
                                               TargetManifest targetManifest,
                                               VariableDictionary platformSpecificVariables,
                                               List<Argument> arguments,
                                               List<ScriptFile> scriptFiles)
        {
            // The tool variables go into extraVariables so that the JSON below includes them.
            extraVariables.AddOrReplaceRange(platformSpecificVariables
                                             .Select(kvp => new VariableDeclaration(kvp.Key, new PropertyValue(kvp.Value, false)))
                                             .ToList());
            // Only the first item of the returned pair is serialised into the variables file.
            var variablesJson = targetManifest.GetExecutionAndTargetVariables(extraVariables)
                                              .Item1.ToJsonString();

            // Calamari receives the relative path, which resolves because the launcher runs from
            // the execution directory.
            arguments.Add(new Argument("variables", variablesFilePath));

            scriptFiles.Add(!string.IsNullOrEmpty(encryptionPassword)
                                ? new ScriptFile(variablesFilePath, DataStream.FromBytes(new AesEncryption(encryptionPassword).Encrypt(variablesJson)))
                                : new ScriptFile(variablesFilePath, DataStream.FromString(variablesJson))
                           );
        }

        /// <summary>
        /// Checks the password rule, drops Calamari and then every tool package, writes each script
        /// file, and appends the launcher command, collecting one operation per step in that order;
        /// the first failure stops the sequence and returns only its error.
        /// </summary>
        async Task<Result<List<OfflineDropOperation>>> AppendRunToolCommand(string executeCalamariId,
                                                                            CalamariPackageVersion calamari,
                                                                            string toolCommand,
                                                                            IReadOnlyList<Argument> arguments,
                                                                            IReadOnlyList<ScriptFile> files,
                                                                            TargetManifest targetManifest,
                                                                            IReadOnlyList<DeploymentToolPackageVersion> tools,
                                                                            IImmutableVariableDictionary variables,
                                                                            ITaskLog taskLog,
                                                                            CancellationToken cancellationToken)
        {
            var variableCollection = targetManifest.GetVariables();
            var err = AssertEncryptionPasswordSuppliedIfRequired(targetManifest);
            if (err != null)
            {
                return Result<List<OfflineDropOperation>>.CreateError(err);
            }

            // Uses the merged variables passed in, whereas AppendCommand reads the manifest's
            // read-only variables.
            var executionDirectoryResult = offlineDropBatch.ExecutionDirectory(variables);
            if (executionDirectoryResult.HasError)
            {
                return executionDirectoryResult.ToErrorResult<List<OfflineDropOperation>>();
            }

            var executionDirectory = executionDirectoryResult.Value;

            var operations = new List<OfflineDropOperation>();

            // The mutex name is keyed on the package's path inside the execution directory and is
            // handed to the executor along with the drop.
            var unzipMutex = offlineDropBatch.MutexName(Path.Combine(executionDirectory, calamari.PackageId));
            var unzipCalamariResult = await operationExecutor.EnsureToolPackageHasBeenDropped(calamari, executionDirectory, taskLog, unzipMutex, cancellationToken);
            if (unzipCalamariResult.HasError)
            {
                return unzipCalamariResult.ToErrorResult<List<OfflineDropOperation>>();
            }

            operations.Add(unzipCalamariResult.Value);

            // Tools are dropped after Calamari, each under a mutex name keyed on its own package
            // id.
            foreach (var tool in tools)
            {
                unzipMutex = offlineDropBatch.MutexName(Path.Combine(executionDirectory, tool.PackageId));
                var unzipResult = await operationExecutor.EnsureToolPackageHasBeenDropped(tool, executionDirectory, taskLog, unzipMutex, cancellationToken);
                if (unzipResult.HasError)
                {
                    return unzipResult.ToErrorResult<List<OfflineDropOperation>>();
                }

                operations.Add(unzipResult.Value);
            }

            foreach (var file in files)
            {
                // File names may be relative, such as the Variables\ file added earlier, and are
                // placed under the execution directory.
                var filePath = Path.Combine(executionDirectory, file.Name);
                var scriptResult = await operationExecutor.WriteScriptFile(file, filePath, cancellationToken);
                if (scriptResult.HasError)
                {
                    return scriptResult.ToErrorResult<List<OfflineDropOperation>>();
                }

                operations.Add(scriptResult.Value);
            }

            taskLog.Verbose("Appending " + toolCommand + " command to offline-deploy script");
            // The executable path stays relative to the execution directory: package id, a
            // backslash, then the executable name.
            var appendCommandResult = await AppendCommand(executeCalamariId, calamari.Package.Id + "\\" + calamari.Package.Executable, toolCommand, targetManifest, arguments, taskLog, cancellationToken);
            if (appendCommandResult.HasError)
            {
                return appendCommandResult.ToErrorResult<List<OfflineDropOperation>>();
            }

            operations.Add(appendCommandResult.Value);

            return Result<List<OfflineDropOperation>>.CreateSuccess(operations);
        }

        /// <summary>
        /// Public so that the journal step can be run on its own, after operations that were still
        /// executing have finished.
        /// </summary>
        public async Task<Result<List<OfflineDropOperation>>> ContinueAfterAppendingRunToolCommand(TargetManifest targetManifest,
                                                                                                   ITaskLog taskLog,
                                                                                                   CancellationToken cancellationToken)
        {
            return await WriteDeploymentJournal(targetManifest, taskLog, cancellationToken);
        }

        /// <summary>
        /// Writes one journal entry with a new GUID, the environment, tenant, project and package
        /// ids, the package version, the retention policy set, the current UTC time and the
        /// execution directory, into the project executions directory.
        /// </summary>
        async Task<Result<List<OfflineDropOperation>>> WriteDeploymentJournal(TargetManifest targetManifest,
                                                                              ITaskLog taskLog,
                                                                              CancellationToken cancellationToken)
        {
            // Reads the manifest's read-only variables; the extra and tool variables merged in
            // ExecuteCalamari are not consulted here.
            var variables = targetManifest.GetReadOnlyVariables();
            var projectExecutionsDirectoryResult = offlineDropBatch.ProjectExecutionsDirectory(variables);
            if (projectExecutionsDirectoryResult.HasError)
            {
                return projectExecutionsDirectoryResult.ToErrorResult<List<OfflineDropOperation>>();
            }

            var executionDirectoryResult = offlineDropBatch.ExecutionDirectory(variables);
            if (executionDirectoryResult.HasError)
            {
                return executionDirectoryResult.ToErrorResult<List<OfflineDropOperation>>();
            }

            // Write the journal entry
            var journalEntry = new JournalEntry(
                Guid.NewGuid().ToString(),
                variables.Get(SpecialVariables.Environment.Id),
                variables.Get(SpecialVariables.Deployment.Tenant.Id),
                variables.Get(SpecialVariables.Project.Id),
                variables.Get(SpecialVariables.Action.Package.PackageId),
                variables.Get(SpecialVariables.Action.Package.PackageVersion),
                variables.Get(SpecialVariables.RetentionPolicySet),
                clock.GetCurrentInstant().ToDateTimeUtc(),
                executionDirectoryResult.Value);
            var writeJournalResult = await operationExecutor.WriteJournalEntry(journalEntry, taskLog, projectExecutionsDirectoryResult.Value, cancellationToken);
            if (writeJournalResult.HasError)
            {
                return writeJournalResult.ToErrorResult<List<OfflineDropOperation>>();
            }

            // Returns a one-element list holding the journal operation.
            return Result<List<OfflineDropOperation>>.CreateSuccess([writeJournalResult.Value]);
        }

        /// <summary>
        /// Builds the PowerShell script text as a preamble and a body, plus a .cmd launcher and
        /// five helper resource files, and hands them all to WriteCommandFiles with a mutex named
        /// after the script path.
        /// </summary>
        async Task<Result<OfflineDropOperation>> AppendCommand(string executeCalamariId,
                                                                string executablePath,
                                                                string command,
                                                                TargetManifest targetManifest,
                                                                IReadOnlyCollection<Argument> arguments,
                                                                ITaskLog taskLog,
                                                                CancellationToken cancellationToken)
        {
            var variables = targetManifest.GetReadOnlyVariables();
            var executionDirectoryResult = offlineDropBatch.ExecutionDirectory(variables);
            if (executionDirectoryResult.HasError)
            {
                return executionDirectoryResult.ToErrorResult<OfflineDropOperation>();
            }

            var executionDirectory = executionDirectoryResult.Value;

            // These names are required here, while ExecuteCalamari passes them to
            // GetVariablesFileName even when null.
            var actionName = variables.Get(SpecialVariables.Action.Name) ?? throw new InvalidExecutionStateException("Action name variable cannot be null");
            var machineName = variables.Get(SpecialVariables.Machine.Name) ?? throw new InvalidExecutionStateException("Machine name variable cannot be null");
            var projectName = variables.Get(SpecialVariables.Project.Name) ?? throw new InvalidExecutionStateException("Project name variable cannot be null");

            // The .output name is built from the same machine, project and action parts as the
            // input variables file, so only the extension differs.
            var variablesFileNameResult = OfflineDropHelper.GetVariablesFileName(machineName, projectName, actionName, AppendCommandOutputVariablesFileExtension);
            if (variablesFileNameResult.HasError)
            {
                return variablesFileNameResult.ToErrorResult<OfflineDropOperation>();
            }

            var variablesFilePath = Path.Combine("Variables", variablesFileNameResult.Value);

            // Maintain backwards compatibility by naming output variable files like this
            var legacySafeScriptName = $"{machineName}.{projectName}".RemoveInvalidFileNameChars();
            // Deployments use the deployment id and runbook runs use the runbook run id, so each
            // run gets its own script, e.g. Web01.Shop.Deployments-12.ps1 and
            // Web01.Shop.Deployments-12.cmd.
            var deploymentOrRunbookId = variables.HasAVariableUniqueToDeployments() ? variables.Get(SpecialVariables.Deployment.Id) : variables.Get(SpecialVariables.RunbookRun.Id);
            var scriptBaseName = Path.Combine(executionDirectory, legacySafeScriptName + "." + deploymentOrRunbookId);

            var scriptFilePath = scriptBaseName + ".ps1";
            var cmdFilePath = scriptBaseName + ".cmd";

            // Resources sit in a Resources folder, matching the dot-sourced Resources\ paths in
            // the preamble.
            var resourceDirectory = Path.Combine(executionDirectory, "Resources");

            // Sets the applications and journal paths as environment variables, moves to the
            // script's folder, and loads the helpers. When a .secret variables file exists, it
            // takes the password from -Password or prompts for it, then builds the
            // -variablesPassword argument.
            var preamble = $@"param (
    [Parameter(Mandatory=$False)]
	$Password = $null
)

$env:TentacleApplications = ""{offlineDropBatch.ApplicationsDirectory}""
$env:TentacleJournal = ""{Path.Combine(offlineDropBatch.OctopusWorkingDirectory, "DeploymentJournal.xml")}""

# Ensure the working directory is the directory containing the script. 
# When running as an administrator the working folder was being set to C:\WINDOWS\system32. See https://tracker.example/issues/8973 
Set-Location $PSScriptRoot

. Resources\ConvertTo-Json.ps1
. Resources\ConvertTo-PlainText.ps1
. Resources\Encrypt-WithMachineKey.ps1
. Resources\New-OneTimePassword.ps1
. Resources\Receive-Output.ps1

# Set initial result to 'success'
$Result = 0

# Empty output variables
[array]$Outputs = @()
If (Test-Path ""Variables\*{SensitiveVariablesFileExtension}"")
{{
    if($null -eq $Password) {{
        $Password = ConvertTo-PlainText (Read-Host ""Enter your password to decrypt sensitive variables:"" -AsSecureString)
    }}
    $PasswordArg=$(""-variablesPassword"", ""$Password"")
}}
";

            // Guarded by $Result -eq 0, so once a command leaves a non-zero exit code any later
            // guarded body is skipped. Earlier outputs are encrypted under a one-time password,
            // written to the .output file, passed to Calamari and then deleted. Names are escaped
            // because they sit inside double-quoted PowerShell strings.
            var body = $@"
If ($Result -eq 0) {{
    If ($Outputs.Count -gt 0) {{
        # Write output variables to a file instead of passing them as base64 encoded JSON
        # See https://tracker.example/issues/4764 and
        # https://learn.microsoft.com/en-GB/troubleshoot/windows-client/shell-experience/command-line-string-limitation
        $json = $Outputs | ConvertTo-Json -Compress
        $otp = New-OneTimePassword
        $json | Encrypt-WithMachineKey -otp $otp | Set-Content -Path ""{variablesFilePath}"" -Encoding UTF8 -Force
        $OutputVariablesArg = $(""-outputVariables"", ""{variablesFilePath}"", ""-outputVariablesPassword"", ""$([System.Convert]::ToBase64String($otp))"")
    }}
    & ""{executablePath}"" {command} {arguments.ToPowerShellString()} $OutputVariablesArg $PasswordArg | Receive-Output -MachineName ""{OfflineDropHelper.EscapePowershellCharacters(machineName)}"" -ActionName ""{OfflineDropHelper.EscapePowershellCharacters(actionName)}"" -OutputVariables ([ref]$Outputs)
    if (Test-Path ""{variablesFilePath}"") {{
        Remove-Item -Path ""{variablesFilePath}"" -Force
        $OutputVariablesArg = $()
    }}
    $Result = $LASTEXITCODE
}}
";

            // Switches to its own folder and runs the .ps1 by file name with no profile and the
            // execution policy bypassed; it passes no -Password, so the preamble prompts whenever
            // a .secret file is present.
            var cmd = $@"@echo off
cd /d %~dp0
""{PowerShell.GetFullPowerShellPath()}"" -ExecutionPolicy Bypass -NoLogo -NoProfile -File ""{Path.GetFileName(scriptFilePath)}""";

            // A missing helper resource surfaces as InvalidExecutionStateException from
            // LoadResource before any file is written.
            var convertToJsonCalamari = LoadResource("ConvertTo-Json.ps1");
            var convertToPlainTextCalamari = LoadResource("ConvertTo-PlainText.ps1");
            var encryptWithMachineKeyCalamari = LoadResource("Encrypt-WithMachineKey.ps1");
            var newOneTimePasswordCalamari = LoadResource("New-OneTimePassword.ps1");
            var receiveOutputCalamari = LoadResource("Receive-Output.ps1");

            var createScriptOperations = new List<OfflineDropCommandFile>
            {
                new(Path.Combine(resourceDirectory, "ConvertTo-Json.ps1"), convertToJsonCalamari),
                new(Path.Combine(resourceDirectory, "ConvertTo-PlainText.ps1"), convertToPlainTextCalamari),
                new(Path.Combine(resourceDirectory, "Encrypt-WithMachineKey.ps1"), encryptWithMachineKeyCalamari),
                new(Path.Combine(resourceDirectory, "New-OneTimePassword.ps1"), newOneTimePasswordCalamari),
                new(Path.Combine(resourceDirectory, "Receive-Output.ps1"), receiveOutputCalamari),
                new(cmdFilePath, cmd)
            };

            return await operationExecutor.WriteCommandFiles(executeCalamariId,
                                          actionName,
                                          taskLog,
                                          scriptFilePath,
                                          preamble,
                                          executionDirectory,
                                          legacySafeScriptName,
                                          resourceDirectory,
                                          createScriptOperations,
                                          body,
                                          offlineDropBatch.MutexName(scriptFilePath),
                                          cancellationToken);
        }

        /// <summary>
        /// Reads the embedded resource Resources.&lt;fileName&gt; relative to this type, turning an
        /// ArgumentNullException from the reader into InvalidExecutionStateException that names the
        /// script.
        /// </summary>
        string LoadResource(string fileName)
        {
            try
            {
                return ResourceReader.Read(GetType(), "Resources." + fileName);
            }
            catch (ArgumentNullException)
            {
                throw new InvalidExecutionStateException("This is most likely because the script " + fileName + " does not exist");
            }
        }

        /// <summary>
        /// Returns null when the project has no sensitive variables or the target has a non-empty
        /// password; only sensitive variables with a missing or empty password produce an error.
        /// </summary>
        KnownExecutionError? AssertEncryptionPasswordSuppliedIfRequired(TargetManifest targetManifest)
        {
            if (!targetManifest.HasSensitiveVariables)
                return null;

            if (string.IsNullOrEmpty(offlineDropBatch.EncryptionPassword?.Value))
                return KnownExecutionError.CreateGeneralError("This project contains sensitive-variables, but your offline-drop target does not have an encryption password set. Please set the encryption password on your offline-drop target and try this task again.");

            return null;
        }

        /// <summary>
        /// Converts an empty password to null, so callers test one value; success can carry null
        /// when the project has no sensitive variables.
        /// </summary>
        Result<string?> GetEncryptionPassword(TargetManifest targetManifest)
        {
            var encryptionPassword = offlineDropBatch.EncryptionPassword?.Value.NullIfNullOrEmpty();
            if (encryptionPassword is null && targetManifest.HasSensitiveVariables)
            {
                return Result<string?>.CreateError(KnownExecutionError.Create(new ControlledFailureException(
                                                                                       "This project contains sensitive-variables, but your offline-drop target does not have " +
                                                                                       "an encryption password set. Please set the encryption password on your offline-drop target " +
                                                                                       "and try this deployment again.")));
            }

            return Result<string?>.CreateSuccess(encryptionPassword);
        }
    }
}
