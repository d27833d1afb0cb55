/*
 * Runs StartScriptCommands on an SSH target over one connection scope that it owns, using that
 * scope's SSH client for shell commands and its SFTP client for file streams. ExecuteCommand hands
 * UploadExecuteDownload to the injected executor. Under a per-endpoint isolation mutex, that
 * method uploads the command's files, runs the script body through an output filter, saves the
 * reported artifacts to the artifact store and deletes the task's working directory. Uploads
 * create the remote folder first and report a canonical path and an MD5 hash. Disposing the facade
 * disposes the connection scope.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Halibut;
using Octopus.Diagnostics;
using Octopus.Worker.Artifacts;
using Octopus.Worker.Scripting;
using Octopus.Shared;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Scripts;
using Octopus.Shared.Security;
using Octopus.Shared.Tasks;
using Octopus.Shared.Util;
using Octopus.Worker.Common;
using Octopus.Worker.Scripting.Bootstrappers;
using Octopus.Worker.Ssh.Connectivity;
using Renci.SshNet;
using ITaskContext = Octopus.Shared.Tasks.ITaskContext;

namespace Octopus.Worker.Ssh
{
    public class SshRemoteEndpointFacade : IRemoteEndpointFacade, IDisposable
    {
        readonly IExecuteCommand executeCommand;
        readonly IArtifactStore artifactStore;
        readonly ConnectionScope connectionScope;
        readonly SshPaths sshPaths;
        readonly SshCommandObserver observer;
        readonly ITaskContext taskContext;

        readonly ILogWithContext log = Log.Octopus();

        public SshRemoteEndpointFacade(IArtifactStore artifactStore, ConnectionScope connectionScope, SshPaths sshPaths, SshCommandObserver observer, ITaskContext taskContext, IExecuteCommand executeCommand)
        {
            this.artifactStore = artifactStore;
            this.connectionScope = connectionScope;
            this.sshPaths = sshPaths;
            this.observer = observer;
            this.taskContext = taskContext;
            this.executeCommand = executeCommand;
        }

        /// <summary>
        /// The key combines this type's name with the endpoint discriminator, so commands for
        /// different endpoints use different mutex keys.
        /// </summary>
        string TaskMutexKey => $"{GetType().Name}-{connectionScope.EndpointDiscriminator}";

        public UploadResult UploadFile(string remotePath, DataStream upload)
        {
            log.Verbose("Requesting upload...");

            // A missing stream is not an error: the result carries the path, a null hash and zero
            // bytes.
            if (upload == null)
            {
                log.Trace("Client requested a file upload, but no content stream was provided.");
                return new UploadResult(remotePath, null, 0L);
            }

            var filename = Path.GetFileName(remotePath);
            if (filename == remotePath)
            {
                // Set location since this is a configuration/script file uploaded with no directory
                remotePath = sshPaths.BuildPath(sshPaths.TentacleHome, "Files", filename);
            }

            // Strips the file name and the "/" before it; for "dir/x.txt" that takes 9 - 5 - 1 = 3
            // characters, giving "dir".
            var folder = remotePath.Substring(0, remotePath.Length - filename.Length - 1);

            var error = new StringBuilder();
            // mkdir -p runs first so uploads into new nested folders work; on a non-zero exit, the
            // stderr lines gathered in error are logged and the upload is skipped with a zero-byte
            // result.
            if (!EnsureDirectoryExists(folder, error))
            {
                log.Error($"Failed to create directory {folder} to upload file {filename}.");
                log.Error(error.ToString());
                return new UploadResult(remotePath, null, 0L);
            }

            log.Info($"Beginning streaming transfer of {filename} to {Path.GetDirectoryName(remotePath)}");
            var progessMessage = $"Uploading: {System.IO.Path.GetFileName(remotePath)}";
            var bytesTransferred = observer.UploadStreamUntilComplete(connectionScope.SftpClient, remotePath, upload, progress =>
            {
                log.UpdateProgress(progress, progessMessage);
            });
            log.Info("Stream transfer complete");

            // The reported path comes from readlink -f and the hash is computed on the target
            // after the transfer, so both describe the file as stored remotely.
            return new UploadResult(Canonicalize(remotePath), CalculateHash(remotePath), bytesTransferred);
        }

        public ScriptResult ExecuteCommand(StartScriptCommand command, IEnumerable<ITargetPreconditionCheck> preconditionChecks)
        {
            return executeCommand.ExecuteCommand(() => UploadExecuteDownload(command), preconditionChecks);
        }

        void UploadFile(ScriptFile scriptFile)
        {
            // Plain files are streamed as they are; with a password, the whole content is read as
            // text, AES-encrypted in memory and uploaded as bytes.
            if (scriptFile.EncryptionPassword == null)
            {
                UploadFile(scriptFile.Name, scriptFile.Contents);
                return;
            }

            scriptFile.Contents.Receiver().Read(stream =>
            {
                using (var reader = new StreamReader(stream))
                {
                    UploadFile(scriptFile.Name, DataStream.FromBytes(new AesEncryption(scriptFile.EncryptionPassword).Encrypt(reader.ReadToEnd())));
                }
            });
        }

        ScriptResult ReadUntilComplete(StartScriptCommand command)
        {
            var output = new ScriptOutputFilter();
            var exitCode = observer.ReadUntilComplete(
                connectionScope.SshClient,
                command.ScriptBody,
                stdOut => { output.Write(new[] { new ProcessOutput(ProcessOutputSource.StdOut, stdOut) }); },
                stdErr => { output.Write(new[] { new ProcessOutput(ProcessOutputSource.StdErr, stdErr) }); }
            );

            // Finish runs after the remote command has exited and before the result wraps the
            // filter.
            output.Finish();

            return new ScriptResult(exitCode, output);
        }

        public ScriptResult UploadExecuteDownload(StartScriptCommand command)
        {
            // The mutex is held for the whole upload, run, download and cleanup sequence, at the
            // isolation level and timeout the command carries.
            using (ScriptIsolationMutex.Acquire(
                command.Isolation, command.ScriptIsolationMutexTimeout, TaskMutexKey,
                message => log.Write(LogCategory.Verbose, message),
                taskContext.TaskId, taskContext.CancellationToken))
            {
                command.Files.ForEach(UploadFile);
                var result = ReadUntilComplete(command);
                result.Artifacts.ForEach(DownloadArtifact);

                // The working directory is removed only after the artifacts are downloaded; if an
                // earlier step throws, this line is not reached and the directory stays in place.
                RemoveWorkingDirectory();

                return result;
            }
        }

        void DownloadArtifact(CollectedArtifact artifact)
        {
            var remotePath = artifact.Path;
            log.Trace("Begin streaming file download: " + remotePath);
            var progessMessage = $"Downloading: {System.IO.Path.GetFileName(remotePath)}";
            // The artifact's known length lets the observer report progress while streaming.
            var downloadResult =
                observer.DownloadStreamUntilComplete(connectionScope.SftpClient, remotePath, artifact.Length, progress => log.UpdateProgress(progress, progessMessage));
            log.Trace("Finished streaming file download: " + remotePath);


            artifactStore.Save(artifact.Name, downloadResult);
        }

        bool EnsureDirectoryExists(string path, StringBuilder error)
        {
            // Succeeds only when mkdir exits with 0; stdout is ignored and stderr is appended line
            // by line to error.
            return observer.ReadUntilComplete(connectionScope.SshClient, $"mkdir -p {QuotePath(path)}", null, s => error.AppendLine(s)) == 0;
        }

        void RemoveWorkingDirectory()
        {
            // The exit code is ignored, and -f keeps rm quiet if the directory is already gone.
            observer.ReadUntilComplete(connectionScope.SshClient, $"rm -fr {QuotePath(sshPaths.WorkingDirectory)}", null, null);
        }

        string CalculateHash(string remotePath)
        {
            // awk keeps only the first field of md5sum's output, the digest, and drops the file
            // name; the doubled braces are C# interpolation escapes.
            var command = $"md5sum {QuotePath(remotePath)} | awk '{{ print $1 }}'";
            var output = new StringBuilder();
            observer.ReadUntilComplete(connectionScope.SshClient, command, stdOut => output.Append(stdOut), null);
            return output.ToString();
        }

        string Canonicalize(string remotePath)
        {
            var command = $"readlink -f {QuotePath(remotePath)}";
            var output = new StringBuilder();
            observer.ReadUntilComplete(connectionScope.SshClient, command, stdOut => output.Append(stdOut), null);
            var result = output.ToString();
            // Empty readlink output, such as when the command fails, falls back to the path as
            // given.
            return result.Length > 0 ? result : remotePath;
        }

        // Wraps a path in double quotes so it is passed as a single word; a leading "~/" and
        // plain variable references such as $HOME still expand, other shell syntax is literal.
        static string QuotePath(string path)
        {
            var quoted = new StringBuilder();
            // A leading ~/ is kept outside the quotes because bash does not expand a quoted tilde.
            if (path.StartsWith("~/"))
            {
                quoted.Append("~/");
                path = path.Substring(2);
            }

            quoted.Append('"');
            for (var i = 0; i < path.Length; i++)
            {
                var c = path[i];
                if (c == '\\' || c == '"' || c == '`')
                    quoted.Append('\\');
                else if (c == '$' && !(i + 1 < path.Length && (char.IsLetter(path[i + 1]) || path[i + 1] == '_')))
                    quoted.Append('\\');
                quoted.Append(c);
            }
            return quoted.Append('"').ToString();
        }

        public void Dispose()
        {
            connectionScope.Dispose();
        }
    }
}
