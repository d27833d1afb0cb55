/*
 * Checks at startup that the loaded NLog configuration has the console and file routing the host
 * relies on, and throws on the first rule it breaks. It first checks that stdout and stderr
 * console targets write to the right streams. It then checks that a "LogFileOnlyLogger" rule sends
 * output to exactly one file target. The executable name worked out in the constructor is used
 * only to build the help text in those errors.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using NLog;
using NLog.Config;
using Octopus.Shared.Util;

namespace Octopus.Core.Startup;

public class LoggingConfigurationValidator
{
    private readonly string entryExecutable;

    public LoggingConfigurationValidator()
    {
        var entryAssemblyPath = Assembly.GetEntryAssembly()?.FullProcessPath();
        // Only the help text uses this name. Off Windows, ".exe" is appended to the entry file
        // name, so the message names the same ".nlog" file on every platform.
        entryExecutable = OperatingSystem.IsWindows()
            ? Path.GetFileName(entryAssemblyPath)
            : Path.GetFileName(entryAssemblyPath) + ".exe";
    }

    public void AssertConfigurationIsCorrect()
    {
        AssertNLogTargets();
        AssertLogFileOnlyLogger();
    }

    static void AssertNLogTargets()
    {
        // The "as" cast gives null both when no target is named "stdout" and when that target is
        // not a ColoredConsoleTarget, so both cases raise the same "missing" error.
        var stdOut = LogManager.Configuration.FindTargetByName("stdout") as global::NLog.Targets.ColoredConsoleTarget;
        if (stdOut == null)
        {
            throw new Exception("Invalid logging configuration: missing target 'stdout'");
        }

        if (stdOut.ErrorStream)
        {
            throw new Exception("Invalid logging configuration: stdout should not be redirecting to stderr.");
        }

        var stderr = LogManager.Configuration.FindTargetByName("stderr");
        if (stderr == null)
        {
            throw new Exception("Invalid logging configuration: missing target 'stderr'");
        }

        // Only a ColoredConsoleTarget that writes to standard output is rejected here. A "stderr"
        // target of any other type passes.
        if (stderr is global::NLog.Targets.ColoredConsoleTarget { ErrorStream: false })
        {
            throw new Exception("Invalid logging configuration: stderr should be redirecting to stderr, but isn't.");
        }
    }

    void AssertLogFileOnlyLogger()
    {
        // SingleOrDefault throws if more than one rule has this exact logger name pattern, so
        // duplicates fail before the checks below run.
        var logFileOnlyLogger = LogManager.Configuration.LoggingRules.SingleOrDefault(r => r.LoggerNamePattern == "LogFileOnlyLogger");
        if (logFileOnlyLogger == null)
        {
            throw new Exception("It looks like the LogFileOnlyLogger logging rule is not configured. " + GetLogFileOnlyLoggerHelpMessage());
        }

        if (logFileOnlyLogger.Targets.Count != 1)
        {
            throw new Exception("The LogFileOnlyLogger rule should only have a single target. " + GetLogFileOnlyLoggerHelpMessage());
        }

        if (logFileOnlyLogger.Targets.Single() is not global::NLog.Targets.FileTarget)
        {
            throw new Exception("The LogFileOnlyLogger rule should write to a file target. " + GetLogFileOnlyLoggerHelpMessage());
        }
    }

    string GetLogFileOnlyLoggerHelpMessage()
    {
        return $"The {entryExecutable}.nlog file should have a rule matching the name {entryExecutable} where log messages are restricted to the log file, never written to stdout or stderr.";
    }
}
