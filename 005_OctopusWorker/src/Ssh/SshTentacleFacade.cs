/*
 * Carries out worker commands on a remote machine over SSH and SFTP. Script files are uploaded by
 * SFTP, the script body runs over SSH with stdout and stderr streamed into a ScriptOutputFilter,
 * and any artifacts the filter collects are then downloaded into the artifact store. If a result
 * says the Calamari package must be upgraded, the package is pushed with retries and the command
 * runs once more. Both clients come from the shared ConnectionScope, which Dispose releases.
 */
using System.IO;
using System.Text;
using Octopus.Tentacle.Contracts;
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Scripts;
using Octopus.Worker.Artifacts;
using Octopus.Worker.Scripting;
using Octopus.Worker.Ssh.Connectivity;
using Octopus.Worker.Tentacles;

namespace Octopus.Worker.Ssh
{
    public class SshTentacleFacade : ITentacleFacade
    {
        /// <summary>
        /// Despite the name, the loop below allows up to four upgrade attempts: one first try plus
        /// three retries.
        /// </summary>
        const int MaxUpgradeRetries = 3;
        readonly IArtifactStore artifactStore;
        readonly ICalamariBundle bundle;
        readonly ICommandFactory commandFactory;
        readonly ConnectionScope connectionScope;
        readonly ILog log = Log.Octopus();
        readonly SshPaths sshPaths;
        readonly SshCommandObserver observer;

        public SshTentacleFacade(IArtifactStore artifactStore, ICalamariBundle bundle, ICommandFactory commandFactory, ConnectionScope connectionScope, SshPaths sshPaths, SshCommandObserver observer)
        {
            this.artifactStore = artifactStore;
            this.bundle = bundle;
            this.commandFactory = commandFactory;
            this.connectionScope = connectionScope;
            this.sshPaths = sshPaths;
            this.observer = observer;
        }
        
        public UploadResult UploadFile(string remotePath, Halibut.DataStream upload)
        {
            log.Verbose("Requesting upload...");

            // With no content stream, nothing is uploaded and the result has a null hash and a
            // length of 0.
            if (upload == null)
            {
                log.TraceFormat("Client requested a file upload, but no content stream was provided.");
                return new UploadResult(remotePath, null, 0);
            }

            var fileName = Path.GetFileName(remotePath);
            // A bare file name with no directory part is placed under TentacleHome/Files.
            if (fileName == remotePath)
            {
                remotePath = sshPaths.BuildPath(sshPaths.TentacleHome, "Files", fileName);
            }

            // Strips the file name and the one separator before it, e.g. "/home/u/Files/a.txt"
            // (length 19, name length 5) keeps the first 13 characters, "/home/u/Files".
            if (!EnsureDirectoryExists(remotePath.Substring(0, remotePath.Length - fileName.Length - 1)))
            {
                log.TraceFormat("Failed to create directory to upload file {0}.", fileName);
                return new UploadResult(remotePath, null, 0);
            }

            log.InfoFormat("Beginning streaming transfer of {0} to {1}", fileName, Path.GetDirectoryName(remotePath));
            var progessMessage = string.Format("Uploading: {0}", Path.GetFileName(remotePath));
            // The observer streams the upload and reports progress, and it returns the number of
            // bytes written, which goes into the result.
            var bytesUploaded = observer.UploadStreamUntilComplete(connectionScope.SftpClient, remotePath, upload, progress => log.UpdateProgress(progress, progessMessage));
            
            log.Info("Stream transfer complete");
            // The hash is computed on the remote copy after the transfer, so it reflects what
            // actually arrived.
            return new UploadResult(remotePath, CalculateHash(remotePath), bytesUploaded);
        }
        
        public ScriptResult ExecuteCommand(StartScriptCommand command)
        {
            var result = UploadExecuteDownload(command);
            // Most results need no upgrade and are returned as they are.
            if (result.TentacleUpgradeRequired == false)
                return result;

            log.InfoFormat("This server does not have version {0} of the Calamari package. It will be pushed automatically.", bundle.GetBundleVersion());
            var upgradeResult = AttemptTentacleUpgradeWithRetry();
            if (!upgradeResult.WasSuccessful())
            {
                log.Error("Calamari upgrade failed");
                return upgradeResult;
            }

            // After a successful upgrade the original command runs once more; if that result again
            // asks for an upgrade, it is returned without another try.
            return UploadExecuteDownload(command);
        }

        ScriptResult UploadExecuteDownload(StartScriptCommand command)
        {
            // The isolation mutex covers the whole upload, run, download and cleanup sequence, so
            // commands whose isolation level requires it do not overlap through this worker.
            using (ScriptIsolationMutex.Acquire(command.Isolation, message => log.Write(LogCategory.Wait, message)))
            {
                var output = new ScriptOutputFilter();
                // Upload results are not checked here; a failed upload shows only through the
                // script's own behaviour.
                command.Files.ForEach(file => UploadFile(file.Name, file.Contents));

                var exitCode = observer.ReadUntilComplete(
                    connectionScope.SshClient,
                    command.ScriptBody,
                    stdOut => output.Write(new[] { new ProcessOutput(ProcessOutputSource.StdOut, stdOut) }),
                    stdErr => output.Write(new[] { new ProcessOutput(ProcessOutputSource.StdErr, stdErr) })
                );

                // The filter is finished before its Artifacts list is read, so the list is
                // enumerated only after all output has been written.
                output.Finish();
                output.Artifacts.ForEach(DownloadArtifact);
                // The working directory is removed after artifacts are downloaded, because
                // artifact paths may point into it.
                RemoveWorkingDirectory();
                
                return new ScriptResult(exitCode, output);
            }
        }

        void RemoveWorkingDirectory()
        {
            // Double quotes keep the path one word while the $HOME it starts with still expands.
            observer.ReadUntilComplete(connectionScope.SshClient, string.Format("rm -fr \"{0}\"", sshPaths.WorkingDirectory));
        }

        /// <summary>
        /// Attempts count from 1. While an attempt fails and attempts is at most 3 the loop
        /// continues, so attempts 1 to 4 run, and the last response is returned whether or not it
        /// succeeded.
        /// </summary>
        ScriptResult AttemptTentacleUpgradeWithRetry()
        {
            var attempts = 0;
            ScriptResult response; 
            do
            {
                attempts++;
                response = AttemptTentacleUpgrade();              
            }
            while (response.WasUnsuccessful() && attempts <= MaxUpgradeRetries);
            return response;
        }

        ScriptResult AttemptTentacleUpgrade()
        {
            // The bundle stream is disposed only after the extract command has run, because that
            // command's file is read from this stream during upload.
            using (var bundleStream = bundle.GetBundlePackageFile(CompressionType.Tar))
            {
                var startScriptCommand = commandFactory.ExtractCalamariPackage(bundleStream);
                return UploadExecuteDownload(startScriptCommand);
            }
        }

        void DownloadArtifact(CollectedArtifact artifact)
        {
            var remotePath = artifact.Path;
            log.TraceFormat("Begin streaming file download: " + remotePath);

            var progessMessage =  string.Format("Downloading: {0}", Path.GetFileName(remotePath));
            // The known artifact length lets the observer report download progress, and the
            // returned stream is saved under the remote path as its key.
            var dataStream = observer.DownloadStreamUntilComplete(connectionScope.SftpClient, remotePath, artifact.Length, progress => log.UpdateProgress(progress, progessMessage));
            
            log.TraceFormat("Finished streaming file download: " + remotePath);

            artifactStore.Save(remotePath, dataStream);
        }

        bool EnsureDirectoryExists(string path)
        {
            // "mkdir -p" succeeds when the directory already exists, and exit code 0 is the only
            // value treated as success.
            var response = observer.ReadUntilComplete(connectionScope.SshClient, string.Format("mkdir -p {0}", QuoteShellArgument(path)));
            return response == 0;
        }

        static string QuoteShellArgument(string value)
        {
            // Wraps the value in single quotes and turns each embedded quote into '\'' (close,
            // escaped quote, reopen), e.g. it's becomes 'it'\''s'.
            return "'" + value.Replace("'", "'\\''") + "'";
        }
        
        string CalculateHash(string remotePath)
        {
            // The doubled braces are string.Format escapes and produce the awk program { print $1
            // }, which keeps only the hash field of md5sum's output.
            var commandText = string.Format("md5sum {0} | awk '{{ print $1 }}'", QuoteShellArgument(remotePath));
            var output = new StringBuilder();
            observer.ReadUntilComplete(connectionScope.SshClient, commandText, stdOut => output.Append(stdOut));
            return output.ToString();
        }
        
        public void Dispose()
        {
            // Disposing the scope releases the SSH and SFTP clients that every method here uses,
            // so the facade cannot be used afterwards.
            connectionScope.Dispose();
        }
    }
}
