/*
 * Runs a script command inside a temporary workspace on this machine and returns its exit code
 * along with the captured output. Run sets up the workspace with its isolation, arguments,
 * bootstrap body and attached files. It then executes the script synchronously under the task's
 * cancellation token and saves every artifact the output filter recorded to the artifact store.
 * The workspace is deleted in every case, including when setup or execution throws.
 */
using System.Collections.Generic;
using System.IO;
using Halibut;
using Octopus.Diagnostics;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Scripts;
using Octopus.Shared.Security;
using Octopus.Shared.Tasks;
using Octopus.Shared.Util;
using Octopus.Worker.Artifacts;

namespace Octopus.Worker.Scripting
{
    public class LocalScriptRunner : ILocalScriptRunner
    {
        readonly IScriptWorkspaceFactory workspaceFactory;
        readonly ITaskContext taskContext;
        readonly IArtifactStore artifactStore;
        readonly IOctopusFileSystem fileSystem;
        /// <summary>
        /// Inside Run a local also named log, the LocalScriptLog, hides this field;
        /// CollectArtifacts uses the field.
        /// </summary>
        readonly ILog log = Log.Octopus();

        public LocalScriptRunner(IOctopusFileSystem fileSystem, IScriptWorkspaceFactory workspaceFactory, ITaskContext taskContext, IArtifactStore artifactStore)
        {
            this.fileSystem = fileSystem;
            this.workspaceFactory = workspaceFactory;
            this.taskContext = taskContext;
            this.artifactStore = artifactStore;
        }

        public ScriptResult Run(StartScriptCommand command)
        {
            var filter = new ScriptOutputFilter();
            var log = new LocalScriptLog(filter);
            var ticket = ScriptTicket.Create(taskContext.TaskId);
            var workspace = workspaceFactory.GetWorkspace(ticket);
            try
            {
                workspace.IsolationLevel = command.Isolation;
                workspace.ScriptArguments = command.Arguments;
                workspace.BootstrapScript(command.ScriptBody);

                command.Files.ForEach(file =>
                {
                    SaveFileToDisk(workspace, file);
                });

                var script = new RunningScript(workspace, log, taskContext.TaskId, taskContext.CancellationToken);
                script.Execute();

                // Artifacts are saved before the finally block deletes the workspace, so files
                // kept inside it can still be read.
                CollectArtifacts(filter.Artifacts);

                return new ScriptResult(script.ExitCode, filter);
            }
            finally
            {
                workspace.Delete();
            }
        }

        /// <summary>
        /// Files without a password are copied as received; otherwise the whole content is read
        /// into memory as text and written as AES-encrypted bytes keyed by that password.
        /// </summary>
        void SaveFileToDisk(IScriptWorkspace workspace, ScriptFile scriptFile)
        {
            if (scriptFile.EncryptionPassword == null)
            {
                scriptFile.Contents.Receiver().SaveTo(workspace.ResolvePath(scriptFile.Name));
                return;
            }

            scriptFile.Contents.Receiver().Read(stream =>
            {
                using (var reader = new StreamReader(stream))
                {
                    var encryptedContents = new AesEncryption(scriptFile.EncryptionPassword).Encrypt(reader.ReadToEnd());
                    fileSystem.WriteAllBytes(workspace.ResolvePath(scriptFile.Name), encryptedContents);
                }
            });
        }

        void CollectArtifacts(IEnumerable<CollectedArtifact> artifacts)
        {
            foreach (var artifact in artifacts)
            {
                log.Verbose($"Collecting artifact {artifact.Name}");
                // The length is taken now, but the file is opened and copied only when the store
                // pulls the stream, read-only and with other readers allowed.
                var contents = new DataStream(fileSystem.GetFileSize(artifact.Path), writer =>
                {
                    using (var file = fileSystem.OpenFile(artifact.Path, FileAccess.Read, FileShare.Read))
                    {
                        file.CopyTo(writer);
                        writer.Flush();
                    }
                });

                artifactStore.Save(artifact.Name, contents);
            }
        }
    }
}
