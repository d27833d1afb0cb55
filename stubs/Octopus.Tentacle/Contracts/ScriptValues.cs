// Stand-in for the agent's contract library (outside code that no registry here serves): written from this program's calls.
using Halibut;

namespace Octopus.Tentacle.Contracts;

/// <summary>Where a script run on an agent has got to.</summary>
public enum ProcessState
{
    Pending,
    Running,
    Complete
}

/// <summary>
/// Whether a script takes the agent's isolation mutex: FullIsolation runs it alone, NoIsolation beside others.
/// </summary>
public enum ScriptIsolationLevel
{
    NoIsolation,
    FullIsolation
}

/// <summary>A script sent beside the main body, in another language.</summary>
public enum ScriptType
{
    Csx
}

/// <summary>A file the agent writes into the script's workspace before running it.</summary>
public class ScriptFile
{
    public ScriptFile(string name, DataStream contents) : this(name, contents, null)
    {
    }

    /// <summary>With a password the agent stores the file encrypted with it.</summary>
    public ScriptFile(string name, DataStream contents, string? encryptionPassword)
    {
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("A script file needs a name.", nameof(name));
        Name = name;
        Contents = contents ?? throw new ArgumentNullException(nameof(contents));
        EncryptionPassword = encryptionPassword;
    }

    public string Name { get; }
    public DataStream Contents { get; }
    public string? EncryptionPassword { get; }
}

/// <summary>Where an uploaded file landed on the agent, its hash and its length.</summary>
public class UploadResult
{
    public UploadResult(string fullPath, string? hash, long length)
    {
        FullPath = fullPath;
        Hash = hash;
        Length = length;
    }

    public string FullPath { get; }
    public string? Hash { get; }
    public long Length { get; }
}

/// <summary>What a script run has reached: its state, exit code and the log lines read with it.</summary>
public class ScriptStatus
{
    public ScriptStatus(ProcessState state, int? exitCode, List<ProcessOutput> logs)
    {
        State = state;
        ExitCode = exitCode;
        Logs = logs ?? new List<ProcessOutput>();
    }

    public ProcessState State { get; }
    public int? ExitCode { get; }
    public List<ProcessOutput> Logs { get; }
}

/// <summary>The slugs that name what a script pod on a Kubernetes agent runs for.</summary>
public class KubernetesAgentAuthContext
{
    public KubernetesAgentAuthContext(string spaceSlug, string projectSlug, string? projectGroupSlug, string environmentSlug, string? tenantSlug, string stepSlug)
    {
        SpaceSlug = spaceSlug;
        ProjectSlug = projectSlug;
        ProjectGroupSlug = projectGroupSlug;
        EnvironmentSlug = environmentSlug;
        TenantSlug = tenantSlug;
        StepSlug = stepSlug;
    }

    public string SpaceSlug { get; }
    public string ProjectSlug { get; }
    public string? ProjectGroupSlug { get; }
    public string EnvironmentSlug { get; }
    public string? TenantSlug { get; }
    public string StepSlug { get; }
}
