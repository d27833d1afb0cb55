// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using Octopus.Shared.Diagnostics;
using Octopus.Shared.Util;

namespace Octopus.Shared.Configuration;

/// <summary>
/// Points the log files at the current instance's logs folder (the ${octopusLogsDirectory} of the
/// logging configuration), once the instance is known, and has the loggers already made pick it up.
/// </summary>
public class LogInitializer
{
    readonly ILoggingConfiguration configuration;
    readonly IOctopusFileSystem fileSystem;

    public LogInitializer(ILoggingConfiguration configuration, IOctopusFileSystem fileSystem)
    {
        this.configuration = configuration;
        this.fileSystem = fileSystem;
    }

    public void Start()
    {
        var logsDirectory = configuration.LogsDirectory;
        fileSystem.EnsureDirectoryExists(logsDirectory);
        OctopusLogsDirectoryRenderer.LogsDirectory = logsDirectory;
        NLog.LogManager.ReconfigExistingLoggers();
    }
}
