/*
 * Runs small shell commands over an SSH connection to hash a remote file and to resolve a remote
 * path. Both gather the command's output into a string through the observer before returning.
 */
using System.Text;
using System.Threading;
using CalvaDor.Extensibility.HostServices.Infrastructure;

namespace CalvaDor.Orchestration.Targets.Ssh.Connectivity
{
    internal static class SshOperation
    {
        internal static string CalculateHash(IConnectionScope connectionScope, ISshCommandObserver observer, string remotePath, CancellationToken cancellationToken)
        {
            // md5sum prints the hash followed by the file name, and awk keeps only the first
            // field. Output chunks are appended with no separator between them.
            const string command = "md5sum {0} | awk '{{ print $1 }}'";
                var stdOut = new StringBuilder();
                observer.ReadUntilComplete(connectionScope.GetSshClient(), string.Format(command, remotePath), cancellationToken, o => o.ForEach(s => stdOut.Append(s)));
                return stdOut.ToString();
        }

        internal static string Canonicalize(IConnectionScope connectionScope, ISshCommandObserver observer, string remotePath, CancellationToken cancellationToken)
        { 
            // The path is resolved with readlink -f first, then with an echo that lets the shell
            // expand it. If both produce no output, the path is returned unchanged.
            if(Execute($"readlink -f {remotePath}", out var stdOut)) { return stdOut; }
            if(Execute($"echo {remotePath}", out stdOut)) { return stdOut; } 
            return remotePath;

            bool Execute(string command, out string result)
            {
                var output = new StringBuilder();
                observer.ReadUntilComplete(connectionScope.GetSshClient(), command, cancellationToken, o => o.ForEach(s => output.Append(s)));
                result = output.ToString();
                // Any non-empty output counts as success, so an error message written to the
                // observed stream would also be accepted.
                return result.Length > 0;
            }
        }
    }
}
