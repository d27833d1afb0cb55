using System.Text;

namespace CalvaDor.Orchestration.Targets.Ssh;

public partial class SshBashExecutor
{
    /// <summary>
    /// Creates the remote directory and every missing parent with one shell command on the SSH
    /// connection (SFTP does not create multi level directories). The error output is appended
    /// to the given builder; true when the command exits with 0.
    /// </summary>
    bool EnsureDirectoryExists(string remoteDirectory, StringBuilder errorStreamBuilder, CancellationToken cancellationToken)
    {
        var exitCode = observer.ReadUntilComplete(connectionScope.GetSshClient(),
            "mkdir -p \"" + remoteDirectory + "\"",
            cancellationToken,
            null,
            lines =>
            {
                foreach (var line in lines)
                    errorStreamBuilder.AppendLine(line);
            });
        return exitCode == 0;
    }
}
