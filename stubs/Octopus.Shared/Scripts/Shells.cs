// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using System.Runtime.Versioning;

namespace Octopus.Shared.Scripts;

/// <summary>The program a workspace's script is run with.</summary>
public interface IShell
{
    /// <summary>The shell's executable.</summary>
    string GetFullPath();

    /// <summary>The file extension the shell needs on a script file, with its dot.</summary>
    string ScriptFileExtension { get; }

    /// <summary>The shell's arguments that run the script file with the script's own arguments.</summary>
    IEnumerable<string> GetCommandArguments(string scriptFilePath, string[] scriptArguments);
}

public class Bash : IShell
{
    public string GetFullPath() => "bash";

    public string ScriptFileExtension => ".sh";

    public IEnumerable<string> GetCommandArguments(string scriptFilePath, string[] scriptArguments)
        => new[] { scriptFilePath }.Concat(scriptArguments ?? Array.Empty<string>());
}

/// <summary>Windows PowerShell, from the system folder.</summary>
public class PowerShell : IShell
{
    public virtual string GetFullPath() => GetFullPowerShellPath();

    /// <summary>powershell.exe under the system folder, for callers that start it without a shell instance.</summary>
    public static string GetFullPowerShellPath()
        => Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");

    public string ScriptFileExtension => ".ps1";

    public IEnumerable<string> GetCommandArguments(string scriptFilePath, string[] scriptArguments)
        => new[] { "-NoLogo", "-NonInteractive", "-ExecutionPolicy", "Unrestricted", "-File", scriptFilePath }
            .Concat(scriptArguments ?? Array.Empty<string>());
}

/// <summary>PowerShell Core (pwsh) on Windows, at a path LocatePwshExecutable found.</summary>
public class WindowsPowerShellCore : PowerShell
{
    readonly string pwshPath;

    public WindowsPowerShellCore(string pwshPath)
    {
        this.pwshPath = pwshPath;
    }

    public override string GetFullPath() => pwshPath;

    /// <summary>pwsh.exe from the PATH, else the newest one under Program Files\PowerShell; null when there is none.</summary>
    [SupportedOSPlatform("windows")]
    public static string? LocatePwshExecutable(CancellationToken cancellationToken)
    {
        foreach (var folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var candidate = Path.Combine(folder.Trim('"'), "pwsh.exe");
            if (File.Exists(candidate))
                return candidate;
        }

        var installRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PowerShell");
        if (!Directory.Exists(installRoot))
            return null;
        return Directory.GetDirectories(installRoot)
            .Select(d => Path.Combine(d, "pwsh.exe"))
            .Where(File.Exists)
            .OrderByDescending(p => Version.TryParse(Path.GetFileName(Path.GetDirectoryName(p)), out var v) ? v : new Version(0, 0))
            .FirstOrDefault();
    }
}
