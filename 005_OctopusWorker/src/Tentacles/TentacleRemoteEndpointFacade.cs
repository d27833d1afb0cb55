/*
 * Runs built script commands on a Tentacle and moves files to and from it. ExecuteCommand hands a
 * start-then-observe callback, plus the precondition checks, to the injected command executor. The
 * observer calls CollectArtifacts with any artifacts the script reports, and each one is
 * downloaded and saved to the artifact store. UploadFile sends a stream into Calamari's Files
 * folder and retries transient Halibut client failures a bounded number of times.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Halibut;
using Octopus.Diagnostics;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Tasks;
using Octopus.Worker.Artifacts;
using Octopus.Worker.Common;
using Octopus.Worker.Scripting;

namespace Octopus.Worker.Tentacles
{
    public class TentacleRemoteEndpointFacade : IRemoteEndpointFacade
    {
        private readonly IExecuteCommand executeCommand;
        /// <summary>
        /// Retries after the first attempt. The counter starts at 0, so up to 6 transfers are
        /// tried: the sixth failure, with the counter at 5, is rethrown.
        /// </summary>
        private const int MaxUploadRetries = 5;
        private readonly IScriptService scripts;
        private readonly IFileTransferService fileTransfer;
        /// <summary>
        /// Waits on a started script and feeds reported artifacts to CollectArtifacts.
        /// </summary>
        private readonly IScriptObserver observer;
        private readonly IArtifactStore artifactStore;
        private readonly ITaskContext taskContext;
        private readonly ILog log = Log.Octopus();

        public TentacleRemoteEndpointFacade(IScriptService scripts, IFileTransferService fileTransfer, IScriptObserver observer, IArtifactStore artifactStore, ITaskContext taskContext, IExecuteCommand executeCommand)
        {
            this.scripts = scripts;
            this.fileTransfer = fileTransfer;
            this.observer = observer;
            this.artifactStore = artifactStore;
            this.taskContext = taskContext;
            this.executeCommand = executeCommand;
        }

        /// <summary>
        /// Starting the script and observing it happen inside the delegate, so the executor decides
        /// when they run relative to the precondition checks.
        /// </summary>
        public ScriptResult ExecuteCommand(StartScriptCommand command, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            return executeCommand.ExecuteCommand(() =>
            {
                var ticket = scripts.StartScript(command);
                return observer.ObserveUntilComplete(ticket, CollectArtifacts);
            }, preconditionChecks);
        }

        public UploadResult UploadFile(string fileName, DataStream package)
        {
            var attempt = 0;
            log.Verbose("Requesting upload...");
            // ".\Files" is the format for a relative path in Calamari and needs to be used here
            var tmpFile = Path.Combine(@".\Files", fileName);
            while (true)
            {
                try
                {
                    log.Info($"Beginning streaming transfer of {fileName}");
                    var result = fileTransfer.UploadFile(tmpFile, package);
                    log.Info("Stream transfer complete");
                    return result;
                }
                catch (HalibutClientException ex)
                {
                    // Only HalibutClientException is retried; any other exception leaves the loop
                    // at once.
                    if(attempt >= MaxUploadRetries)
                    {
                        throw;
                    }

                    attempt++;
                    
                    log.Info(ex);
                    // Waits two seconds unless the task is cancelled, then checks for cancellation
                    // again before retrying.
                    taskContext.SleepUnlessCancelled(TimeSpan.FromSeconds(2));
                    taskContext.EnsureNotCanceled();

                    log.Info($"File upload failed. Retry attempt {attempt} of {MaxUploadRetries}...");
                    continue;
                }
            }
        }

        /// <summary>
        /// A failed download or a null result logs a warning and skips only that artifact, so the
        /// others are still saved.
        /// </summary>
        void CollectArtifacts(IEnumerable<CollectedArtifact> artifacts)
        {
            foreach (var artifact in artifacts)
            {
                log.Verbose($"Collecting artifact {artifact.Name}");

                DataStream data;

                try
                {
                    data = fileTransfer.DownloadFile(artifact.Path);
                }
                catch(Exception ex)
                {
                    log.Warn($"An error occurred attemping to collect artifact {artifact.Name}. Error: '{ex.Message}'");
                    continue;
                }

                if (data == null)
                {
                    log.Warn($"Artifact {artifact.Name} not found at path '{artifact.Path}'. This can happen if the file is deleted before the task completes.");
                    continue;
                }

                artifactStore.Save(artifact.Name, data);
            }
        }
    }
}
