/*
 * Wraps one Tentacle client to run scripts, upload files and pull back artifacts for a single
 * server task. ExecuteCommand hands the client two callbacks. One streams each status response's
 * logs into the output filter. The other collects the artifacts that filter holds. After the
 * client returns, the filter is finished and turned into a ScriptResult. Artifact collection
 * downloads each file and stores it under the server task's id. The facade owns the client and
 * disposes it with itself, so an instance serves one run of script plus artifact collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Halibut;
using Octopus.Core.Diagnostics;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Model;
using Octopus.Core.Model.Policies;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Orchestration.Artifacts;
using Octopus.Core.Orchestration.Targets.Scripting;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.Orchestration.Targets.Common;
using CalvaDor.Orchestration.Targets.Scripting;
using Octopus.Tentacle.Client;
using Octopus.Tentacle.Client.Scripts;
using Octopus.Tentacle.Client.Scripts.Models;
using Octopus.Tentacle.Contracts;
using Serilog;
using Octopus.Core.Model.Machines;

namespace CalvaDor.Orchestration.Targets.Tentacles
{
    public class TentacleRemoteEndpointFacade : IRemoteEndpointFacade, IDisposable
    {
        /// <summary>
        /// Owned by this facade and released in Dispose, so it is not meant to be shared with
        /// another facade.
        /// </summary>
        readonly TentacleClient tentacleClient;
        readonly ServerTaskId serverTaskId;
        readonly IArtifactFactory artifactFactory;
        readonly IArtifactStore artifactStore;

        internal TentacleRemoteEndpointFacade(TentacleClient tentacleClient,
            ServerTaskId serverTaskId,
            IArtifactFactory artifactFactory,
            IArtifactStore artifactStore)
        {
            this.tentacleClient = tentacleClient;
            this.serverTaskId = serverTaskId;
            this.artifactFactory = artifactFactory;
            this.artifactStore = artifactStore;
        }

        /// <summary>
        /// The artifact callback reads scriptOutputFilter.Artifacts when the client calls it, not
        /// when ExecuteScript is called, so it sees whatever the filter holds at that moment.
        /// </summary>
        public async Task<ScriptResult> ExecuteCommand(ExecuteScriptCommand startScriptCommand, ITaskLog taskLog, IScriptOutputFilter scriptOutputFilter, CancellationToken cancellationToken)
        {
            var response = await tentacleClient.ExecuteScript(
                startScriptCommand,
                scriptStatusResponse => { scriptOutputFilter.Write(scriptStatusResponse.Logs); },
                async ct => { await CollectArtifacts(scriptOutputFilter.Artifacts, taskLog, ct); },
                taskLog.AsTentacleClientTaskLog(),
                cancellationToken);

            // Finish runs only after ExecuteScript has returned, so the filter is finished before
            // the result is built from it together with the exit code.
            scriptOutputFilter.Finish();

            return ScriptResult.FromScriptOutputFilter(response.ExitCode, scriptOutputFilter);
        }

        public async Task<UploadResult> UploadFile(string fileName, DataStream package, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            taskLog.Verbose("Requesting upload...");
            // The remote path is the file name placed under .\Files; for example "pkg.zip" becomes
            // ".\Files\pkg.zip" when the server runs on Windows.
            var remoteFile = Path.Combine(".\\Files", fileName);
            var uploadResponse = await tentacleClient.UploadFile(fileName, remoteFile, package, taskLog.AsTentacleClientTaskLog(), cancellationToken);
            return uploadResponse;
        }

        async Task CollectArtifacts(IEnumerable<CollectedArtifact> artifacts, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            await CollectArtifacts(artifacts, taskLog, tentacleClient, serverTaskId, artifactFactory, artifactStore, cancellationToken);
        }

        /// <summary>
        /// Public and static so it can run against any ITentacleClient; the instance overload above
        /// just supplies this facade's fields. Each artifact has its own try block, so a failed
        /// download or save is logged as a warning and the loop moves on to the next one; nothing
        /// is rethrown.
        /// </summary>
        public static async Task CollectArtifacts(IEnumerable<CollectedArtifact> artifacts,
            ITaskLog taskLog,
            ITentacleClient tentacleClient,
            ServerTaskId serverTaskId,
            IArtifactFactory artifactFactory,
            IArtifactStore artifactStore,
            CancellationToken cancellationToken)
        {
            foreach (var artifact in artifacts)
            {
                try
                {
                    // Checked per artifact: once cancellation is requested, each remaining
                    // artifact gets its own skip warning rather than the loop ending.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        taskLog.Warn($"Skipping artifact collection for {artifact.Name} as cancellation has been requested");
                        continue;
                    }

                    taskLog.Verbose("Collecting artifact " + artifact.Name);
                    var dataStream = await tentacleClient.DownloadFile(artifact.Path, taskLog.AsTentacleClientTaskLog(), cancellationToken);

                    // A null stream means the file was not found; it is skipped with a warning and
                    // no artifact record is created for it.
                    if (dataStream is null)
                    {
                        taskLog.Warn($"Artifact {artifact.Name} not found at path '{artifact.Path}'. This can happen if the file is deleted before the task completes.");
                        continue;
                    }

                    // The artifact record is created first, then its content is saved from the
                    // downloaded stream.
                    var newArtifact = await artifactFactory.Create(serverTaskId, artifact.Name, taskLog.CorrelationId, cancellationToken);
                    await artifactStore.Save(newArtifact, dataStream, cancellationToken);
                }
                catch (Exception ex)
                {
                    // If the file no longer exists, we want to capture why.
                    taskLog.Warn($"An error occurred attempting to collect artifact {artifact.Name}. Error: '{ex.Message}'");
                }
            }
        }

        public void Dispose()
        {
            tentacleClient.Dispose();
        }
    }
}
