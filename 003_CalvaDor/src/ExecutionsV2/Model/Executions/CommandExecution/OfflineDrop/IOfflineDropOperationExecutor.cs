/*
 * Performs the file operations of an offline drop. Each one is asynchronous and cancellable and
 * returns a Result wrapping an OfflineDropOperation. The operations ensure a tool package has been
 * dropped into an execution directory and write a script file, the command files and a journal
 * entry.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartPackageInstallation;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.Targets.OfflineDrop;
using CalvaDor.Orchestration.Targets.OfflineDrop.Journal;
using CalvaDor.MessageContracts.Features.Machines;
using Octopus.Tentacle.Contracts;

namespace CalvaDor.ExecutionsV2.Model.Executions.CommandExecution.OfflineDrop;

public interface IOfflineDropOperationExecutor
{
    /// <summary>
    /// Like WriteCommandFiles, this takes a mutex name alongside a task log; the script file and
    /// journal entry writes take no mutex name.
    /// </summary>
    Task<Result<OfflineDropOperation>> EnsureToolPackageHasBeenDropped(
        IDeploymentPackageVersion packageVersion,
        string executionDirectory,
        ITaskLog taskLog,
        string mutexName,
        CancellationToken cancellationToken);

    Task<Result<OfflineDropOperation>> WriteScriptFile(ScriptFile file, string filename, CancellationToken cancellationToken);

    /// <summary>
    /// Takes the PowerShell file path, its base contents and an extra statement separately from the
    /// command file list. It also takes the execution and resource directories and a machine
    /// project id.
    /// </summary>
    Task<Result<OfflineDropOperation>> WriteCommandFiles(
        string executeCalamariId,
        string actionName,
        ITaskLog taskLog,
        string executionPowershellFilePath,
        string executionPowershellFileBaseContents,
        string executionDirectory,
        string machineProjectId,
        string resourceDirectory,
        List<OfflineDropCommandFile> commandFiles,
        string executionPowershellStatement,
        string mutexName,
        CancellationToken cancellationToken);

    Task<Result<OfflineDropOperation>> WriteJournalEntry(JournalEntry journalEntry, ITaskLog taskLog, string projectExecutionsDirectory, CancellationToken cancellationToken);
}
