/*
 * Builds remote paths for SSH targets by putting the working directory from SshBashPaths before
 * each name, joined with a forward slash whatever the server's own separator is.
 */
using Octopus.Core.Resources;
using CalvaDor.Orchestration.Targets.Ssh;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionExecution.FileNamers
{
    public class SshFileNamer : IFileNamer
    {
        private readonly SshBashPaths sshBashPaths;
        private int fileSequenceNumber;

        public SshFileNamer(SshBashPaths sshBashPaths)
        {
            this.sshBashPaths = sshBashPaths;
        }

        public string GetScriptName(string actionName, ScriptSyntax syntax)
        {
            var sequenceNumberText = fileSequenceNumber == 0 ? "" : $"{fileSequenceNumber}.";
            fileSequenceNumber++;
            return sshBashPaths.WorkingDirectory + $"/Script.{sequenceNumberText}" + syntax.GetExtension();
        }

        /// <summary>
        /// A fileName passed by the caller is used as given; only the generated "DataFileN" name
        /// advances the counter shared with GetScriptName.
        /// </summary>
        public string GetDataFileName(string fileName = null)
        {
            return sshBashPaths.WorkingDirectory + "/" + (fileName ?? "DataFile" + ++fileSequenceNumber);
        }
    }
}
