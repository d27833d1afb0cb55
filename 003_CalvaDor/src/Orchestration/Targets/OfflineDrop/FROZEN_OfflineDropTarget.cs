/*
 * Packs a target's offline-drop staging directory into one zip artifact. The artifact is named
 * from the project, the environment, an optional tenant, the machine, and the release or runbook
 * snapshot. It is saved to the artifact store, and then the staging directory is deleted. The
 * batch, store and file system come in through the constructor, and CollectArtifact does the whole
 * job in a single call. The zip is built in memory, so the full archive is held in memory before
 * it is uploaded.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Halibut;
using SharpCompress.Archives;
using SharpCompress.Archives.Zip;
using SharpCompress.Common;
using SharpCompress.Writers;
using SharpCompress.Writers.Zip;
using Octopus.Core.Extensions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.Targets.Artifacts;
using CalvaDor.Orchestration.Targets.Scripting;
using Octopus.Shared.Util;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.Targets.OfflineDrop
{
    public class FROZEN_OfflineDropTarget
    {
        private readonly FROZEN_OfflineDropBatch offlineDropBatch;
        private readonly FROZEN_ArtifactStore artifactStore;
        private readonly IOctopusFileSystem fileSystem;

        public FROZEN_OfflineDropTarget(FROZEN_OfflineDropBatch offlineDropBatch, FROZEN_ArtifactStore artifactStore, IOctopusFileSystem fileSystem)
        {
            this.offlineDropBatch = offlineDropBatch;
            this.artifactStore = artifactStore;
            this.fileSystem = fileSystem;
        }

        public async Task<ScriptResult> CollectArtifact(TargetManifest targetManifest, Extensibility.HostServices.Diagnostics.ITaskLog taskLog, CancellationToken cancellationToken)
        {
            var variables = targetManifest.GetReadOnlyVariables();
            var stagingLocation = offlineDropBatch.ExecutionDirectory(variables);
            using (var archive = (ZipArchive)ZipArchive.CreateArchive())
            {
                using (var stream = new MemoryStream())
                {
                    taskLog.Verbose("Creating artifact");
                    // Deployments name the artifact by release number and everything else by
                    // runbook snapshot name, which matches how ExecutionDirectory picks the
                    // folder.
                    var versionSpecialVariable = variables.HasAVariableUniqueToDeployments() ? SpecialVariables.Release.Number : SpecialVariables.RunbookSnapshot.Name;

                    // Doubled braces produce a literal #{...} variable template, and only the
                    // chosen version variable name is interpolated. The #{if}...#{/if} block drops
                    // the tenant segment when no tenant name is set.
                    var artifactName = $"#{{Octopus.Project.Name}}.#{{Octopus.Environment.Name}}#{{if Octopus.Deployment.Tenant.Name}}.#{{Octopus.Deployment.Tenant.Name}}#{{/if}}.#{{Octopus.Machine.Name}}.#{{{versionSpecialVariable}}}.zip";

                    // Evaluation errors are ignored rather than failing the collection.
                    var evaluatedArtifactName = variables.EvaluateIgnoringErrors(artifactName);

                    archive.AddAllFromDirectory(stagingLocation);
                    // LeaveStreamOpen keeps the memory stream usable after the zip is written, so
                    // it can be rewound and handed to the store.
                    await archive.SaveToAsync(stream, new ZipWriterOptions(CompressionType.Deflate) { LeaveStreamOpen = true }, cancellationToken);
                    // Rewinds the stream so the store reads the archive from its first byte, not
                    // from the end where writing stopped.
                    stream.Position = 0;
                    await artifactStore.Save(evaluatedArtifactName, DataStream.FromStream(stream), taskLog, cancellationToken);
                    taskLog.Info($"Created artifact {evaluatedArtifactName}");
                }
            }

            taskLog.Verbose("Deleting offline-drop staging directory: " + stagingLocation);
            // Deletion only happens after Save returns. If the save or zipping throws, this line
            // is skipped and the staging files stay on disk.
            fileSystem.DeleteDirectory(stagingLocation, DeletionOptions.TryThreeTimes);
            // Once this point is reached the result is always exit code 0, and failures show up as
            // exceptions instead.
            return ScriptResult.FromCompletedProcess(0);
        }
    }
}
