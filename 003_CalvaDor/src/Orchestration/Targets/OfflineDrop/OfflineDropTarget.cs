/*
 * Packages an offline-drop staging directory into a zip artifact, stores it, and then removes the
 * staging directory. CollectArtifact finds the directory from the batch and the target's variables
 * and zips all of it into memory. It names the artifact from a variable expression, creates an
 * artifact record for the batch's server task and saves the bytes. It deletes the directory only
 * after the artifact is saved.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Halibut;
using Octopus.Core.Extensions;
using Octopus.Core.Orchestration.Artifacts;
using Octopus.Core.Orchestration.Targets.Scripting;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.Targets.Scripting;
using Octopus.Shared.Util;
using Octopus.Variables.Special;
using SharpCompress.Archives;
using SharpCompress.Archives.Zip;
using SharpCompress.Common;
using SharpCompress.Writers;
using SharpCompress.Writers.Zip;

namespace CalvaDor.Orchestration.Targets.OfflineDrop
{
    public class OfflineDropTarget
    {
        readonly OfflineDropBatch offlineDropBatch;
        readonly IArtifactStore artifactStore;
        readonly IArtifactFactory artifactFactory;
        readonly IOctopusFileSystem fileSystem;

        public OfflineDropTarget(
            OfflineDropBatch offlineDropBatch,
            IArtifactStore artifactStore,
            IArtifactFactory artifactFactory,
            IOctopusFileSystem fileSystem)
        {
            this.offlineDropBatch = offlineDropBatch;
            this.artifactStore = artifactStore;
            this.artifactFactory = artifactFactory;
            this.fileSystem = fileSystem;
        }

        public async Task<ScriptResult> CollectArtifact(
            TargetManifest targetManifest,
            ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            var variables = targetManifest.GetReadOnlyVariables();
            // The staging directory depends on the target's variables, so each target in the batch
            // resolves its own folder.
            var stagingDirectory = offlineDropBatch.ExecutionDirectory(variables).Value;
            using (var archive = (ZipArchive)ZipArchive.CreateArchive())
            using (var memoryStream = new MemoryStream())
            {
                taskLog.Verbose("Creating artifact");
                // Deployments name the artifact by release number; anything else, such as a
                // runbook run, uses the runbook snapshot name.
                var artifactReferenceVariable = variables.HasAVariableUniqueToDeployments() ? SpecialVariables.Release.Number : SpecialVariables.RunbookSnapshot.Name;
                // The tenant segment is emitted only when a tenant name is set: project Web,
                // environment Prod, no tenant, machine M1 and release 1.0 give
                // "Web.Prod.M1.1.0.zip".
                var artifactNameExpression =
                    $"#{{Octopus.Project.Name}}.#{{Octopus.Environment.Name}}#{{if Octopus.Deployment.Tenant.Name}}.#{{Octopus.Deployment.Tenant.Name}}#{{/if}}.#{{Octopus.Machine.Name}}.#{{{artifactReferenceVariable}}}.zip";
                var artifactName = variables.EvaluateIgnoringErrors(artifactNameExpression);
                archive.AddAllFromDirectory(stagingDirectory);
                // By default, async streams are used which can't be read after the stream has been saved/disposed, also by default, archive creation
                // param ordering is incorrect (should also include filter).
                archive.SaveTo(memoryStream, new ZipWriterOptions(CompressionType.Deflate) { LeaveStreamOpen = true });
                // The save leaves the stream positioned at its end, so it is rewound; otherwise
                // the artifact store would read zero bytes.
                memoryStream.Position = 0;
                var artifact = await artifactFactory.Create(offlineDropBatch.TaskId.ToServerTaskId(), artifactName, taskLog.CorrelationId, cancellationToken);
                await artifactStore.Save(artifact, DataStream.FromStream(memoryStream), cancellationToken);
                taskLog.Info("Created artifact " + artifactName);
            }

            // Cleanup runs after the using block, so if zipping or saving throws, the staging
            // directory is left in place.
            taskLog.Verbose("Deleting offline-drop staging directory: " + stagingDirectory);
            fileSystem.DeleteDirectory(stagingDirectory, DeletionOptions.TryThreeTimes);

            // Reaching here always reports exit code 0; failures surface as exceptions instead.
            return ScriptResult.FromCompletedProcess(exitCode: 0);
        }
    }
}
