// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using System.Net;
using Octopus.Shared.Configuration;
using Octopus.Tentacle.Contracts;

namespace Octopus.Shared.Scripts;

/// <summary>The scratch folder one script run works in, with the settings the run is started with.</summary>
public interface IScriptWorkspace
{
    string WorkingDirectory { get; }

    /// <summary>The file BootstrapScript wrote the script body to.</summary>
    string BootstrapScriptFilePath { get; }

    ScriptIsolationLevel IsolationLevel { get; set; }
    string[] ScriptArguments { get; set; }

    /// <summary>When set, the script runs as this user.</summary>
    NetworkCredential? RunAs { get; set; }

    /// <summary>When set, the script's process gets exactly these environment variables instead of this process's.</summary>
    IDictionary<string, string>? CustomEnvironmentVariables { get; set; }

    void BootstrapScript(string scriptBody);

    /// <summary>The full path of a file in the workspace.</summary>
    string ResolvePath(string fileName);

    /// <summary>The full path of a folder in the workspace, created if it is not there yet.</summary>
    string ResolvePathToDirectory(string directoryName);

    void Delete();
}

public interface IScriptWorkspaceFactory
{
    /// <summary>The workspace of the run the ticket names, created if it is not there yet.</summary>
    IScriptWorkspace GetWorkspace(ScriptTicket ticket);
}

/// <summary>Workspaces live under the home folder's Work folder (the temp folder when no home is set), one folder per ticket.</summary>
public class ScriptWorkspaceFactory : IScriptWorkspaceFactory
{
    readonly IHomeConfiguration home;

    public ScriptWorkspaceFactory(IHomeConfiguration home)
    {
        this.home = home;
    }

    public IScriptWorkspace GetWorkspace(ScriptTicket ticket)
    {
        var root = home.HomeDirectory;
        if (string.IsNullOrWhiteSpace(root))
            root = Path.GetTempPath();
        var directory = Path.Combine(root, "Work", ticket.TaskId);
        Directory.CreateDirectory(directory);
        return new ScriptWorkspace(directory);
    }
}

public class ScriptWorkspace : IScriptWorkspace
{
    const string BootstrapFileName = "Bootstrap.script";

    public ScriptWorkspace(string workingDirectory)
    {
        WorkingDirectory = workingDirectory;
    }

    public string WorkingDirectory { get; }
    public string BootstrapScriptFilePath => ResolvePath(BootstrapFileName);
    public ScriptIsolationLevel IsolationLevel { get; set; } = ScriptIsolationLevel.FullIsolation;
    public string[] ScriptArguments { get; set; } = Array.Empty<string>();
    public NetworkCredential? RunAs { get; set; }
    public IDictionary<string, string>? CustomEnvironmentVariables { get; set; }

    public void BootstrapScript(string scriptBody)
    {
        Directory.CreateDirectory(WorkingDirectory);
        File.WriteAllText(BootstrapScriptFilePath, scriptBody ?? "");
    }

    public string ResolvePath(string fileName) => Path.Combine(WorkingDirectory, fileName);

    public string ResolvePathToDirectory(string directoryName)
    {
        var path = ResolvePath(directoryName);
        Directory.CreateDirectory(path);
        return path;
    }

    public void Delete()
    {
        if (Directory.Exists(WorkingDirectory))
            Directory.Delete(WorkingDirectory, true);
    }
}
