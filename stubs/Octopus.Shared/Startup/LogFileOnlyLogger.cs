// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
namespace Octopus.Shared.Startup;

/// <summary>Writes to the instance's log file only, never to the console (for details a user need not see there).</summary>
public interface ILogFileOnlyLogger
{
    void Information(string message);
    void Warning(string message);
    void Error(string message);
    void Error(Exception exception, string message);
    void Fatal(string message);
}

/// <summary>
/// Logs through the NLog logger named "LogFileOnlyLogger"; the logging configuration routes that
/// name to the log file target alone (the start-up checks make sure it does).
/// </summary>
public class LogFileOnlyLogger : ILogFileOnlyLogger
{
    public const string LoggerName = "LogFileOnlyLogger";

    static readonly Lazy<LogFileOnlyLogger> current = new(() => new LogFileOnlyLogger());
    readonly NLog.Logger logger = NLog.LogManager.GetLogger(LoggerName);

    public static LogFileOnlyLogger Current => current.Value;

    public static void Info(string message) => Current.Information(message);

    public void Information(string message) => logger.Info(message);

    public void Warning(string message) => logger.Warn(message);

    public void Error(string message) => logger.Error(message);

    public void Error(Exception exception, string message) => logger.Error(exception, message);

    public void Fatal(string message) => logger.Fatal(message);
}
