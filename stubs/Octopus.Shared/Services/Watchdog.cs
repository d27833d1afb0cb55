// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using System.Diagnostics;
using System.Runtime.Versioning;
using System.Xml.Linq;
using Octopus.Configuration;
using Octopus.Shared.Configuration;
using Octopus.Shared.Util;

namespace Octopus.Shared.Services;

/// <summary>The scheduled task that checks now and then that the program's services are running.</summary>
public interface IWatchdog
{
    WatchdogConfiguration GetConfiguration();

    /// <summary>Sets the watchdog up to run "checkservices --instances" for the instances every <paramref name="interval"/> minutes.</summary>
    void Create(string instances, int interval);

    void Delete();
}

/// <summary>Whether the watchdog is on, how often it checks (minutes) and which instances it checks.</summary>
public class WatchdogConfiguration
{
    public WatchdogConfiguration(bool enabled, int interval, string instances)
    {
        Enabled = enabled;
        Interval = interval;
        Instances = instances;
    }

    public bool Enabled { get; }
    public int Interval { get; }
    public string Instances { get; }

    /// <summary>Writes the settings under the keys the configuration output uses.</summary>
    public void WriteTo(IWritableKeyValueStore store)
    {
        store.Set("Octopus.Watchdog.Enabled", Enabled);
        store.Set("Octopus.Watchdog.Interval", Interval);
        store.Set("Octopus.Watchdog.Instances", Instances);
    }
}

/// <summary>
/// The watchdog as a Windows scheduled task named after the program ("&lt;program&gt; Watchdog"):
/// its settings are read from the task's definition (schtasks /query /xml); a missing task means the
/// watchdog is off.
/// </summary>
[SupportedOSPlatform("windows")]
public class Watchdog : IWatchdog
{
    readonly ApplicationName applicationName;

    public Watchdog(ApplicationName applicationName)
    {
        this.applicationName = applicationName;
    }

    public string TaskName => $"{applicationName} Watchdog";

    public void Create(string instances, int interval)
    {
        var executable = System.Reflection.Assembly.GetEntryAssembly()?.FullProcessPath() ?? Environment.ProcessPath
            ?? throw new ControlledFailureException("The path of this program could not be found, so the watchdog cannot run it.");
        RunSchtasks("/create", "/tn", TaskName, "/tr", $"\"{executable}\" checkservices --instances \"{instances}\"",
            "/sc", "MINUTE", "/mo", interval.ToString(System.Globalization.CultureInfo.InvariantCulture), "/ru", "SYSTEM", "/rl", "HIGHEST", "/f");
    }

    public void Delete()
    {
        if (QueryTask() != null)
            RunSchtasks("/delete", "/tn", TaskName, "/f");
    }

    static void RunSchtasks(params string[] arguments)
    {
        var startInfo = new ProcessStartInfo("schtasks.exe")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var argument in arguments)
            startInfo.ArgumentList.Add(argument);

        using var process = Process.Start(startInfo) ?? throw new ControlledFailureException("schtasks.exe could not be started.");
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0)
            throw new ControlledFailureException($"schtasks.exe failed with exit code {process.ExitCode}: {output.Trim()}");
    }

    public WatchdogConfiguration GetConfiguration()
    {
        var definition = QueryTask();
        if (definition == null)
            return new WatchdogConfiguration(false, 0, string.Empty);

        XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";
        var document = XDocument.Parse(definition);
        var enabled = !string.Equals(document.Descendants(ns + "Settings").Elements(ns + "Enabled").FirstOrDefault()?.Value, "false", StringComparison.OrdinalIgnoreCase);
        var interval = ParseMinutes(document.Descendants(ns + "Repetition").Elements(ns + "Interval").FirstOrDefault()?.Value);
        var arguments = document.Descendants(ns + "Exec").Elements(ns + "Arguments").FirstOrDefault()?.Value ?? string.Empty;
        return new WatchdogConfiguration(enabled, interval, ReadInstances(arguments));
    }

    string? QueryTask()
    {
        var startInfo = new ProcessStartInfo("schtasks.exe")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var argument in new[] { "/query", "/tn", TaskName, "/xml" })
            startInfo.ArgumentList.Add(argument);

        using var process = Process.Start(startInfo);
        if (process == null) return null;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode == 0 && !string.IsNullOrWhiteSpace(output) ? output : null;
    }

    /// <summary>An ISO 8601 duration of the task's repetition ("PT5M", "PT1H") in minutes.</summary>
    static int ParseMinutes(string? duration)
    {
        if (string.IsNullOrEmpty(duration)) return 0;
        try
        {
            return (int)System.Xml.XmlConvert.ToTimeSpan(duration).TotalMinutes;
        }
        catch (FormatException)
        {
            return 0;
        }
    }

    /// <summary>The --instances value of the task's command line ("*" for all).</summary>
    static string ReadInstances(string arguments)
    {
        const string option = "--instances";
        var at = arguments.IndexOf(option, StringComparison.OrdinalIgnoreCase);
        if (at < 0) return string.Empty;
        var rest = arguments[(at + option.Length)..].TrimStart('=', ' ', ':');
        if (rest.StartsWith("\"", StringComparison.Ordinal))
        {
            var end = rest.IndexOf('"', 1);
            return end > 0 ? rest[1..end] : rest[1..];
        }
        var space = rest.IndexOf(' ');
        return space < 0 ? rest : rest[..space];
    }
}

/// <summary>Where there are no scheduled tasks to run it, there is no watchdog: it is always off.</summary>
public class NullWatchdog : IWatchdog
{
    public WatchdogConfiguration GetConfiguration() => new(false, 0, string.Empty);

    public void Create(string instances, int interval)
        => throw new ControlledFailureException("The watchdog is a Windows scheduled task; there is none on this operating system.");

    public void Delete()
    {
    }
}
