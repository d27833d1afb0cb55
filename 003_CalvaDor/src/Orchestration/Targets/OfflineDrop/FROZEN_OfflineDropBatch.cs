/*
 * Builds an offline drop for one deployment target: a folder tree of packages, tool packages,
 * script files and a generated PowerShell script that can later be run on the target machine with
 * no server connection. The root is the configured drop folder for a network-share destination, or
 * otherwise a local Work folder named from the target id and server task id. Under that root come
 * tenant, environment and project levels, then a snapshot (release or runbook snapshot) level.
 * Callers stage packages with StagePackage, then call AppendRunToolCommand once per tool command;
 * each call drops the tool packages, writes the files, appends one block to the shared script and
 * adds a journal entry that Clean later uses for retention. Every write to a shared path runs
 * under a cluster-wide mutex named from a hash of that path, so tasks writing to the same location
 * wait for each other.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core;
using Octopus.Core.Extensions;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.Packages;
using Octopus.Core.Packages.Extraction;
using Octopus.Core.Resources;
using Octopus.Core.Tasks;
using Octopus.Core.Threading;
using Octopus.Data.Model;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CommandBuilders;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using StagedPackage = Octopus.Core.Packages.StagedPackage;
using CalvaDor.MessageContracts;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.CommandBuilders;
using CalvaDor.Orchestration.ServerTasks.Deploy.DeploymentPackage;
using CalvaDor.Orchestration.Targets.Common.BundledPackages;
using CalvaDor.Orchestration.Targets.OfflineDrop.Journal;
using Octopus.Shared;
using Octopus.Shared.Configuration;
using Octopus.Shared.Scripts;
using Octopus.Shared.Util;
using Octopus.Tentacle.Contracts;
using Octopus.Time;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.Targets.OfflineDrop;

public class FROZEN_OfflineDropBatch
{
    /// <summary>
    /// Scripts written as Variables\*.secret make the generated script ask for, or take, a password
    /// and pass it to every tool command.
    /// </summary>
    private const string SensitiveVariablesFileExtension = ".secret";
    /// <summary>
    /// Output-variable files are written under Variables with this extension; AppendCommand
    /// combines it with the machine, project and action names.
    /// </summary>
    private const string OutputVariablesFileExtension = ".output";
    private readonly ExecutionsOfflineDropDestination destination;
    /// <summary>
    /// Written into the generated script as the TentacleApplications environment variable value.
    /// </summary>
    private readonly string? applicationsDirectory;
    /// <summary>
    /// Must be non-null whenever a new script is generated, because EnsureExecutionScriptFileExists
    /// passes it to Path.Combine with a null-forgiving operator.
    /// </summary>
    private readonly string? octopusWorkingDirectory;
    /// <summary>
    /// Checked only when the target manifest reports sensitive variables; an empty value then stops
    /// the run.
    /// </summary>
    private readonly SensitiveString encryptionPassword;
    /// <summary>
    /// Joined with the task id to name the local Work folder used for non-network-share
    /// destinations.
    /// </summary>
    private readonly string? targetId;
    private readonly IOctopusFileSystem fileSystem;
    private readonly IBundledPackageStore bundledPackageStore;
    private readonly ITaskContext taskContext;
    /// <summary>
    /// Taken from the task context once; most mutex waits use this token rather than the token
    /// passed to each call.
    /// </summary>
    private readonly CancellationToken serverTaskCancellationToken;
    private readonly IThrottledClusterWideMutex throttledClusterWideMutex;
    private readonly IClock clock;
    private readonly IHomeConfiguration homeConfiguration;
    private readonly IGenericPackageExtractor genericPackageExtractor;

    public FROZEN_OfflineDropBatch(
        string targetId,
        ExecutionsOfflineDropEndpoint endpoint,
        IOctopusFileSystem fileSystem,
        IBundledPackageStore bundledPackageStore,
        ITaskContext taskContext,
        IThrottledClusterWideMutex throttledClusterWideMutex,
        IClock clock,
        IHomeConfiguration homeConfiguration,
        IGenericPackageExtractor genericPackageExtractor)
    {
        destination = endpoint.ExecutionsOfflineDropDestination;
        applicationsDirectory = endpoint.ApplicationsDirectory;
        octopusWorkingDirectory = endpoint.OctopusWorkingDirectory;
        encryptionPassword = endpoint.SensitiveVariablesEncryptionPassword;
        this.targetId = targetId;
        this.fileSystem = fileSystem;
        this.bundledPackageStore = bundledPackageStore;
        this.taskContext = taskContext;
        serverTaskCancellationToken = taskContext.CancellationToken;
        this.throttledClusterWideMutex = throttledClusterWideMutex;
        this.clock = clock;
        this.homeConfiguration = homeConfiguration;
        this.genericPackageExtractor = genericPackageExtractor;
    }

    public async Task<StagedPackage> StagePackage(DependencyIdentity dependencyIdentity,
        IDeploymentPackageDownloader deploymentPackageDownloader,
        PackageAcquisitionContext packageAcquisitionContext,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        // The execution directory is built from the acquisition context's tenant, environment,
        // project and snapshot names, in the same way as the variable-based overload.
        var executionDirectory = ExecutionDirectory(packageAcquisitionContext);

        var package = await deploymentPackageDownloader.DownloadDependency(taskLog, dependencyIdentity, cancellationToken);

        // The name depends only on id, version and extension, so staging the same package version
        // twice for one execution directory reuses one file.
        var packageFileName = PackageName.ToCachedFileName(package.PackageId, package.Version, package.FileExtension);
        var packageRelativePath = Path.Combine("Packages", packageFileName);
        var packagesDirectory = Path.Combine(executionDirectory, "Packages");

        fileSystem.EnsureDirectoryExists(packagesDirectory);

        var destinationFile = Path.Combine(packagesDirectory, packageFileName);

        // The lock is per destination file, so the exists-check and the copy below cannot
        // interleave with another task's copy of the same file.
        using (await throttledClusterWideMutex.AcquireAsync(MutexName(destinationFile),
                         "Another task is currently uploading the same package to the same location: '" + destinationFile + "'", serverTaskCancellationToken,
                         taskLog))
        {
            // A file that is already present counts as staged; the hash is only logged, and the
            // content is not compared with it.
            if (fileSystem.FileExists(destinationFile))
            {
                taskLog.InfoFormat("Package exists at '{0}'", destinationFile);
            }
            else
            {
                taskLog.InfoFormat("Staging package '{0}'", destinationFile);
                taskLog.VerboseFormat("SHA1 hash of package is {0}", package.Hash);

                await using var packageStream = package.Open(fileSystem);
                // FileMode.Create truncates any existing file; FileShare.Read lets other readers
                // open it while the copy is in progress.
                await using var destinationStream =
                    fileSystem.OpenFile(destinationFile, FileMode.Create, FileAccess.Write, FileShare.Read);
                await packageStream.CopyToAsync(destinationStream, cancellationToken);
                await destinationStream.FlushAsync(cancellationToken);
            }
        }

        // Strip away the context info just in case this package ends up being
        // on the executions endpoint
        return new StagedPackage(dependencyIdentity.Id, dependencyIdentity.Version, packageRelativePath);
    }

    /// <summary>
    /// Proves the drop folder can be written to by creating and deleting an empty test.txt. Any
    /// exception from the file system propagates to the caller as the health failure.
    /// </summary>
    public async Task CheckHealth(ITaskLog taskLog, CancellationToken cancellationToken)
    {
        // Artifact destinations have no drop folder to test.
        if (destination.OfflineDropDestinationType == ExecutionsOfflineDropDestinationType.Artifact)
            return;

        var dropDirectory = destination.DropFolderPath;

        taskLog.VerboseFormat("Asserting can write to '{0}'", dropDirectory);

        using (await throttledClusterWideMutex.AcquireAsync(MutexName(dropDirectory),
                         "Another process is currently checking connectivity to '" + dropDirectory + "'", serverTaskCancellationToken,
                         taskLog))
        {
            var testFile = Path.Combine(dropDirectory, "test.txt");

            fileSystem.EnsureDirectoryExists(dropDirectory);
            await fileSystem.OverwriteFileAsync(testFile, "", cancellationToken);
            await fileSystem.DeleteFileAsync(testFile, cancellationToken);
        }
    }

    /// <summary>
    /// Adds one tool invocation to the offline script. Steps run in order: password check, tool
    /// package drops, script files, the appended command, then a journal entry. A throw at any step
    /// leaves the later steps undone.
    /// </summary>
    public async Task AppendRunToolCommand(CalamariPackageVersion calamari,
        string toolCommand,
        IReadOnlyList<Argument> arguments,
        IReadOnlyList<ScriptFile> files,
        TargetManifest targetManifest,
        IReadOnlyList<DeploymentToolPackageVersion> tools,
        IImmutableVariableDictionary variables,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        targetManifest.GetVariables();

        // This throws ControlledFailureException before anything is written when the manifest has
        // sensitive variables but the target has no password.
        AssertEncryptionPasswordSuppliedIfRequired(targetManifest);

        var executionDirectory =
            ExecutionDirectory(variables);

        //Ensure the CalamariPackageVersion exists in the drop folder. This may throw if the Calamari package isn't sourced from the bundle
        await EnsureToolPackageHasBeenDropped(calamari, executionDirectory, taskLog, cancellationToken);

        // Each tool goes through the same marker-file logic as Calamari, so a tool that was
        // already extracted into this execution directory is not extracted again.
        foreach (var tool in tools)
            await EnsureToolPackageHasBeenDropped(tool, executionDirectory, taskLog, cancellationToken);

        // Each file is buffered fully in memory and then written under the execution directory.
        // Because file.Name may contain sub-folders, the parent directory is created first.
        foreach (var file in files)
        {
            using var ms = new MemoryStream();
            await file.Contents.Receiver()
                .ReadAsync(async (stream, token) => { await stream.CopyToAsync(ms, token); }, cancellationToken);

            var bytes = ms.ToArray();
            var dest = Path.Combine(executionDirectory, file.Name);

            fileSystem.EnsureDirectoryExists(Path.GetDirectoryName(dest)!);
            fileSystem.WriteAllBytes(dest, bytes);
        }

        taskLog.Verbose($"Appending {toolCommand} command to offline-deploy script");
        // The path is relative; the generated script sets its location to its own folder, so the
        // path resolves inside the execution directory.
        await AppendCommand($"{calamari.Package.Id}\\{calamari.Package.Executable}",
            toolCommand,
            targetManifest,
            arguments,
            taskLog,
            cancellationToken);

        // This runs only after the command has been appended, so every journal entry points at an
        // execution directory that has a script.
        WriteDeploymentJournal(targetManifest, taskLog);
    }

    /// <summary>
    /// The bundle stream is opened through a delegate, so it is opened only when the package
    /// actually has to be extracted.
    /// </summary>
    private async Task<string> EnsureToolPackageHasBeenDropped(IDeploymentPackageVersion packageVersion,
        string executionDirectory,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        //Let the BundledPackageStore deal with any versioning complexity for the bundles it contains
        return await EnsurePackageHasBeenDropped(packageVersion.PackageId,
            () => bundledPackageStore.OpenPackageStream(packageVersion, taskLog),
            executionDirectory,
            taskLog,
            cancellationToken);
    }

    /// <summary>
    /// Extracts a package into &lt;executionDirectory&gt;\&lt;packageName&gt; and returns that
    /// path. Success.txt is written only after extraction finishes. An interrupted run therefore
    /// leaves no marker, and the next call purges the folder and extracts again.
    /// </summary>
    private async Task<string> EnsurePackageHasBeenDropped(string packageName,
        Func<Stream> openStream,
        string executionDirectory,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        var packagePath = Path.Combine(executionDirectory, packageName);

        // This wait uses the per-call token, not the server task token used by the other mutexes.
        using (await throttledClusterWideMutex.AcquireAsync(MutexName(packagePath),
                         $"{packageName} is already being copied into the same drop location by another process: " + packagePath,
                         cancellationToken,
                         taskLog))
        {
            var successFile = Path.Combine(packagePath, "Success.txt");
            if (fileSystem.FileExists(successFile))
            {
                return packagePath;
            }

            fileSystem.EnsureDirectoryExists(packagePath);
            // Clears any partial output left by an earlier attempt that ended before the marker
            // was written.
            await fileSystem.PurgeDirectory(packagePath, cancellationToken, DeletionOptions.TryThreeTimes);

            await using var bundleStream = openStream();
            // The .nupkg extractor is always used here, whatever format the source stream has.
            await genericPackageExtractor.GetExtractor(".nupkg").Install(bundleStream, packagePath, taskLog, true, cancellationToken);

            await fileSystem.OverwriteFileAsync(successFile, "", cancellationToken);
        }

        return packagePath;
    }

    /// <summary>
    /// The journal is kept in the project-level folder, which has no snapshot level. Each entry
    /// gets a new GUID and records the environment, tenant, project, package, retention policy set,
    /// UTC time and the snapshot-level execution directory, so retention can find and delete that
    /// folder later.
    /// </summary>
    private void WriteDeploymentJournal(TargetManifest targetManifest, ITaskLog taskLog)
    {
        var deployVariables = targetManifest.GetReadOnlyVariables();
        var deploymentJournal = new FROZEN_DeploymentJournal(fileSystem, taskContext, throttledClusterWideMutex,
            ProjectExecutionsDirectory(deployVariables));
        deploymentJournal.AddJournalEntry(
            new JournalEntry(Guid.NewGuid().ToString(),
                deployVariables.Get(SpecialVariables.Environment.Id),
                deployVariables.Get(SpecialVariables.Deployment.Tenant.Id),
                deployVariables.Get(SpecialVariables.Project.Id),
                deployVariables.Get(SpecialVariables.Action.Package.PackageId),
                deployVariables.Get(SpecialVariables.Action.Package.PackageVersion),
                deployVariables.Get(SpecialVariables.RetentionPolicySet),
                clock.GetUtcTime().DateTime,
                ExecutionDirectory(deployVariables)
            ),
            taskLog);
    }

    private string ExecutionDirectory(PackageAcquisitionContext context)
    {
        return ExecutionDirectory(context.TenantName,
            context.EnvironmentName,
            context.ProjectName,
            context.SnapshotIdentifier);
    }

    /// <summary>
    /// Deployments use the release number as the snapshot level and runbook runs use the snapshot
    /// name. Example: no tenant, environment "Prod", project "Web" and release "1.2.0" give
    /// &lt;root&gt;\Prod\Web\1.2.0.
    /// </summary>
    public string ExecutionDirectory(IImmutableVariableDictionary variables)
    {
        var tenantName = variables.Get(SpecialVariables.Deployment.Tenant.Name);
        var environmentName = variables.Get(SpecialVariables.Environment.Name);
        var projectName = variables.Get(SpecialVariables.Project.Name);
        var snapshotIdentifier = variables.HasAVariableUniqueToDeployments()
            ? variables.Get(SpecialVariables.Release.Number)
            : variables.Get(SpecialVariables.RunbookSnapshot.Name);
        return ExecutionDirectory(tenantName, environmentName, projectName, snapshotIdentifier);
    }

    /// <summary>
    /// Unlike the tenant, environment and project levels, the snapshot level is added without a
    /// blank check; it is escaped and passed through Limit(255).
    /// </summary>
    private string? ExecutionDirectory(string? tenantName, string? environmentName, string? projectName, string? snapshotIdentifier)
    {
        //We don't escape the environment, project, tenant or snapshot here, as it will be done later when selecting/enumerating the directory
        return Path.Combine(ProjectExecutionsDirectory(tenantName, environmentName, projectName),
            FileNameEscaper.Escape(snapshotIdentifier).Limit(255)!);
    }

    private string? ProjectExecutionsDirectory(IImmutableVariableDictionary variables)
    {
        //We don't escape the environment, project or tenant here, as it will be done later when selecting/enumerating the directory
        return ProjectExecutionsDirectory(variables.Get(SpecialVariables.Deployment.Tenant.Name),
            variables.Get(SpecialVariables.Environment.Name),
            variables.Get(SpecialVariables.Project.Name)
        );
    }

    /// <summary>
    /// Returns the root plus whichever of tenant, environment and project are non-blank, each as
    /// one escaped path segment.
    /// </summary>
    private string? ProjectExecutionsDirectory(string? tenantName, string? environmentName, string? projectName)
    {
        // Because of the potential for multiple processes sharing the same drop location, we need to namespace the drop folder further with
        // something that uniquely identifies this Server task. There's no actual need for it to look like a Task ID, but seeing as the most common
        // file-share setup is multiple Octopus _Servers_ (not just high availability nodes) contributing to the same File Share, there's a non-insignificant
        // chance of batch.TargetId alone have collisions.
        var destinationDirectory = destination.OfflineDropDestinationType == ExecutionsOfflineDropDestinationType.NetworkShare
            // For the network share destination, the destination directory is the drop folder, with a sub-directory for the identity of this batch of work.
            ? destination.DropFolderPath
            // For 'standard' offline drop, the destination folder is just our local workspace on the Server, the Identity of this batch of work is a sub-directory
            // found in the fileSystem.EnumerateDirectories in OfflineDropFileSystem.
            : fileSystem.GetFullPath(Path.Combine(homeConfiguration.HomeDirectory, "Work", targetId + "-" + taskContext.TaskId));

        // A blank tenant adds no level, so untenanted deployments sit one level shallower than
        // tenanted ones.
        destinationDirectory = AppendNameIfProvided(destinationDirectory, tenantName);
        destinationDirectory = AppendNameIfProvided(destinationDirectory, environmentName);
        destinationDirectory = AppendNameIfProvided(destinationDirectory, projectName);

        return destinationDirectory;

        static string AppendNameIfProvided(string root, string? name)
        {
            if (string.IsNullOrWhiteSpace(name)) return root;
            return Path.Combine(root, FileNameEscaper.Escape(name).Limit(255)!);
        }
    }

    /// <summary>
    /// Appends one PowerShell block to the execution script. The block runs only while $Result is
    /// still 0, so after the first non-zero exit code every later command is skipped. Output
    /// variables gathered so far are encrypted with a one-time password into a file and passed to
    /// the tool, and that file is removed after the call.
    /// </summary>
    private async Task AppendCommand(string executablePath, string command, TargetManifest targetManifest, IReadOnlyCollection<Argument> arguments,
        ITaskLog taskLog, CancellationToken cancellationToken)
    {
        var executionScript = await EnsureExecutionScriptFileExists(targetManifest, taskLog, cancellationToken);

        var vars = targetManifest.GetVariables();
        var actionName = vars.Get(SpecialVariables.Action.Name);
        var machineName = vars.Get(SpecialVariables.Machine.Name);
        var projectName = vars.Get(SpecialVariables.Project.Name);

        // The path is relative to the script's folder and is named per machine, project and
        // action, so each action's output file has its own name.
        var outputVariablesfile = Path.Combine(
            "Variables",
            FROZEN_OfflineDropHelper.GetVariablesFileName(fileSystem, machineName, projectName, actionName, OutputVariablesFileExtension));

        // In this interpolated verbatim string, {{ and }} become literal braces and "" becomes a
        // literal quote in the generated PowerShell.
        var executionStatement = $@"
If ($Result -eq 0) {{
    If ($Outputs.Count -gt 0) {{
        # Write output variables to a file instead of passing them as base64 encoded JSON
        # See https://issues.example/4764 and
        # https://learn.microsoft.com/en-GB/troubleshoot/windows-client/shell-experience/command-line-string-limitation
        $json = $Outputs | ConvertTo-Json -Compress
        $otp = New-OneTimePassword
        $json | Encrypt-WithMachineKey -otp $otp | Set-Content -Path ""{outputVariablesfile}"" -Encoding UTF8 -Force
        $OutputVariablesArg = $(""-outputVariables"", ""{outputVariablesfile}"", ""-outputVariablesPassword"", ""$([System.Convert]::ToBase64String($otp))"")
    }}
    & ""{executablePath}"" {command} {arguments.ToPowerShellString()} $OutputVariablesArg $PasswordArg | Receive-Output -MachineName ""{
        OfflineDropHelper.EscapePowershellCharacters(machineName)
    }"" -ActionName ""{OfflineDropHelper.EscapePowershellCharacters(actionName)}"" -OutputVariables ([ref]$Outputs)
    if (Test-Path ""{outputVariablesfile}"") {{
        Remove-Item -Path ""{outputVariablesfile}"" -Force
        $OutputVariablesArg = $()
    }}
    $Result = $LASTEXITCODE
}}
";

        // The lock keeps appends from tasks that share one script file from interleaving.
        using (await throttledClusterWideMutex.AcquireAsync(MutexName(executionScript),
                         "Another process is already building the execution script for the offline drop: " + executionScript, serverTaskCancellationToken,
                         taskLog))
        {
            fileSystem.AppendToFile(executionScript, executionStatement);
        }
    }

    /// <summary>
    /// Creates &lt;machine&gt;.&lt;project&gt;.&lt;deployment-or-runbook-run-id&gt;.ps1 and a
    /// matching .cmd in the execution directory on first use; later calls for the same deployment
    /// reuse the .ps1. Returns the .ps1 path.
    /// </summary>
    private async Task<string> EnsureExecutionScriptFileExists(TargetManifest targetManifest, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        var variables = targetManifest.GetReadOnlyVariables();
        var executionDirectory = ExecutionDirectory(variables);

        var machineName = variables.Get(SpecialVariables.Machine.Name);
        // Invalid file name characters are stripped from the combined "machine.project" string,
        // which also serves as the prefix for the purge below.
        var machineProjectId = fileSystem.RemoveInvalidFileNameChars(machineName + "." + variables.Get(SpecialVariables.Project.Name));
        // Deployments use the deployment id and runbook runs use the run id, so each run gets its
        // own script name.
        var deploymentId = variables.HasAVariableUniqueToDeployments() ? variables.Get(SpecialVariables.Deployment.Id) : variables.Get(SpecialVariables.RunbookRun.Id);

        var executionFilenameBase = Path.Combine(executionDirectory, machineProjectId + "." + deploymentId);
        var executionPowershellFile = executionFilenameBase + ".ps1";
        var executionBatchFile = executionFilenameBase + ".cmd";

        using (await throttledClusterWideMutex.AcquireAsync(MutexName(executionPowershellFile),
                         "Another process is already building the offline drop launch scripts: " + executionPowershellFile, serverTaskCancellationToken,
                         taskLog))
        {
            if (fileSystem.FileExists(executionPowershellFile))
            {
                return executionPowershellFile;
            }

            //Purge any file associated with this machine and project (via the executionFilenameBase).
            foreach (var fileName in fileSystem.EnumerateFiles(executionDirectory, machineProjectId + "*.*"))
            {
                taskLog.VerboseFormat("Removing previous offline execution file '{0}'", fileName);
                fileSystem.DeleteFile(fileName, DeletionOptions.TryThreeTimesIgnoreFailure);
            }

            var resourceDirectory = Path.Combine(executionDirectory, "Resources");
            fileSystem.EnsureDirectoryExists(resourceDirectory);
            // The helper scripts are rewritten from embedded resources each time a new script is
            // created; purge failures are ignored.
            await fileSystem.PurgeDirectory(resourceDirectory, cancellationToken, DeletionOptions.TryThreeTimesIgnoreFailure);
            fileSystem.OverwriteFile(Path.Combine(resourceDirectory, "ConvertTo-Json.ps1"), LoadResource("ConvertTo-Json.ps1"));
            fileSystem.OverwriteFile(Path.Combine(resourceDirectory, "ConvertTo-PlainText.ps1"), LoadResource("ConvertTo-PlainText.ps1"));
            fileSystem.OverwriteFile(Path.Combine(resourceDirectory, "Encrypt-WithMachineKey.ps1"), LoadResource("Encrypt-WithMachineKey.ps1"));
            fileSystem.OverwriteFile(Path.Combine(resourceDirectory, "New-OneTimePassword.ps1"), LoadResource("New-OneTimePassword.ps1"));
            fileSystem.OverwriteFile(Path.Combine(resourceDirectory, "Receive-Output.ps1"), LoadResource("Receive-Output.ps1"));

            // The script header takes an optional -Password, sets the environment variables and
            // dot-sources the helpers from Resources. It starts with $Result = 0 and an empty
            // $Outputs. If any sensitive-variable file is present, it prompts for the password
            // when none was given and stores it in $PasswordArg for each appended command.
            var executionScript = $@"param (
    [Parameter(Mandatory=$False)]
	$Password = $null
)

$env:TentacleApplications = ""{applicationsDirectory}""
$env:TentacleJournal = ""{Path.Combine(octopusWorkingDirectory!, "DeploymentJournal.xml")}""

# Ensure the working directory is the directory containing the script. 
# When running as an administrator the working folder was being set to C:\WINDOWS\system32. See https://issues.example/8973 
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

            // The .cmd launcher moves to its own folder with %~dp0 and runs the .ps1 by file name,
            // so the drop works from any location.
            var executionBatchFileContent = $@"@echo off
cd /d %~dp0
""{PowerShell.GetFullPowerShellPath()}"" -ExecutionPolicy Bypass -NoLogo -NoProfile -File ""{Path.GetFileName(executionPowershellFile)}""";

            fileSystem.OverwriteFile(executionPowershellFile, executionScript);
            fileSystem.OverwriteFile(executionBatchFile, executionBatchFileContent);
        }

        return executionPowershellFile;
    }

    private void AssertEncryptionPasswordSuppliedIfRequired(TargetManifest targetManifest)
    {
        if (targetManifest.HasSensitiveVariables && string.IsNullOrEmpty(encryptionPassword.Value))
            throw new ControlledFailureException(
                "This project contains sensitive-variables, but your offline-drop target does not have an encryption password set. Please set the encryption password on your offline-drop target and try this task again.");
    }

    /// <summary>
    /// Combines the type name with a hash of the path, so every lock on the same path in this class
    /// uses the same cluster-wide name, and different paths do not block each other.
    /// </summary>
    private string MutexName(string filePath)
    {
        return $"{GetType().Name}_{HashCalculator.Hash(filePath)}";
    }

    /// <summary>
    /// Applies retention to the project-level folder through the journal that
    /// WriteDeploymentJournal fills; unit, quantity and policy set are passed through unchanged.
    /// </summary>
    public void Clean(
        string? retentionPolicySet,
        RetentionUnit unit,
        int quantity,
        TargetManifest targetManifest,
        ITaskLog taskLog
    )
    {
        var variables = targetManifest.GetReadOnlyVariables();
        var projectPath = ProjectExecutionsDirectory(variables);

        var deploymentJournal = new FROZEN_DeploymentJournal(
            fileSystem,
            taskContext,
            throttledClusterWideMutex,
            projectPath
        );

        var policy = new FROZEN_RetentionPolicy(fileSystem, deploymentJournal, clock);
        policy.ApplyRetentionPolicy(retentionPolicySet, unit, quantity, taskLog);
    }
    /// <summary>
    /// Reads the embedded resource "Resources.&lt;fileName&gt;" relative to this type. An
    /// ArgumentNullException from the reader is rethrown with the file name in its message.
    /// </summary>
    private string LoadResource(string fileName)
    {
        try
        {
            return ResourceReader.Read(GetType(), "Resources." + fileName);
        }
        catch (ArgumentNullException ex)
        {
            throw new ArgumentNullException("This is most likely because the script " + fileName + " does not exist", ex);
        }
    }
}
