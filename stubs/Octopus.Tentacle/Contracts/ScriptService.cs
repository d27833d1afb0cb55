// Stand-in for the agent's contract library (outside code that no registry here serves): written from this program's calls.
// The first script contract of the agent: start a script, then read its status and log by ticket until it
// is complete, then complete it (which lets the agent clear its workspace). Each status request names the
// log sequence the caller has read up to; each response carries the lines after it and the next sequence.
using Halibut;

namespace Octopus.Tentacle.Contracts;

/// <summary>A script for an agent to run: its body, arguments, files and how it is isolated.</summary>
public class StartScriptCommand
{
    public StartScriptCommand(string scriptBody, params ScriptFile[] additionalFiles)
        : this(scriptBody, ScriptIsolationLevel.FullIsolation, additionalFiles)
    {
    }

    public StartScriptCommand(string scriptBody, ScriptIsolationLevel isolation, params ScriptFile[] additionalFiles)
        : this(scriptBody, isolation, null, null, Array.Empty<string>(), null, additionalFiles)
    {
    }

    public StartScriptCommand(string scriptBody,
        ScriptIsolationLevel isolation,
        TimeSpan? scriptIsolationMutexTimeout,
        string? isolationMutexName,
        string[] arguments,
        string? taskId,
        params ScriptFile[] additionalFiles)
    {
        ScriptBody = scriptBody ?? string.Empty;
        Isolation = isolation;
        ScriptIsolationMutexTimeout = scriptIsolationMutexTimeout;
        IsolationMutexName = isolationMutexName;
        Arguments = arguments ?? Array.Empty<string>();
        TaskId = taskId;
        Files = (additionalFiles ?? Array.Empty<ScriptFile>()).ToList();
    }

    public string ScriptBody { get; }
    public ScriptIsolationLevel Isolation { get; }
    /// <summary>How long the script may wait for the isolation mutex; null waits as long as it takes.</summary>
    public TimeSpan? ScriptIsolationMutexTimeout { get; }
    public string? IsolationMutexName { get; }
    public string[] Arguments { get; }
    public string? TaskId { get; }
    public List<ScriptFile> Files { get; }
}

/// <summary>Builds a <see cref="StartScriptCommand"/>; placeholders in the body are replaced when it is built.</summary>
public class StartScriptCommandBuilder
{
    readonly System.Text.StringBuilder scriptBody = new();
    readonly List<ScriptFile> files = new();
    readonly List<string> arguments = new();
    readonly Dictionary<string, string> replacements = new();
    ScriptIsolationLevel isolation = ScriptIsolationLevel.FullIsolation;
    TimeSpan? mutexTimeout;
    string? taskId;

    /// <summary>Appends to the body.</summary>
    public StartScriptCommandBuilder WithScriptBody(string body)
    {
        scriptBody.Append(body);
        return this;
    }

    /// <summary>Every occurrence of the placeholder in the body is replaced by the value when the command is built.</summary>
    public StartScriptCommandBuilder WithReplacementInScriptBody(string oldValue, string newValue)
    {
        replacements[oldValue] = newValue ?? string.Empty;
        return this;
    }

    public StartScriptCommandBuilder WithArguments(params string[] args)
    {
        arguments.AddRange(args ?? Array.Empty<string>());
        return this;
    }

    public StartScriptCommandBuilder WithFiles(params ScriptFile[] scriptFiles)
    {
        files.AddRange((scriptFiles ?? Array.Empty<ScriptFile>()).Where(f => f != null));
        return this;
    }

    public StartScriptCommandBuilder WithIsolation(ScriptIsolationLevel level)
    {
        isolation = level;
        return this;
    }

    public StartScriptCommandBuilder WithMutexTimeout(TimeSpan? timeout)
    {
        mutexTimeout = timeout;
        return this;
    }

    public StartScriptCommandBuilder WithTaskId(string? id)
    {
        taskId = id;
        return this;
    }

    public StartScriptCommand Build()
    {
        var body = scriptBody.ToString();
        foreach (var replacement in replacements)
            body = body.Replace(replacement.Key, replacement.Value);
        return new StartScriptCommand(body, isolation, mutexTimeout, null, arguments.ToArray(), taskId, files.ToArray());
    }
}

/// <summary>Asks for a script's status and its log lines after <see cref="LastLogSequence"/>.</summary>
public class ScriptStatusRequest
{
    public ScriptStatusRequest(ScriptTicket ticket, long lastLogSequence)
    {
        Ticket = ticket;
        LastLogSequence = lastLogSequence;
    }

    public ScriptTicket Ticket { get; }
    public long LastLogSequence { get; }
}

/// <summary>Asks the agent to stop a script; answered with its status like a status request.</summary>
public class CancelScriptCommand
{
    public CancelScriptCommand(ScriptTicket ticket, long lastLogSequence)
    {
        Ticket = ticket;
        LastLogSequence = lastLogSequence;
    }

    public ScriptTicket Ticket { get; }
    public long LastLogSequence { get; }
}

/// <summary>Ends a finished script: the agent answers with the last log lines and clears the workspace.</summary>
public class CompleteScriptCommand
{
    public CompleteScriptCommand(ScriptTicket ticket, long lastLogSequence)
    {
        Ticket = ticket;
        LastLogSequence = lastLogSequence;
    }

    public ScriptTicket Ticket { get; }
    public long LastLogSequence { get; }
}

/// <summary>A script's state, exit code, the log lines after the requested sequence and the sequence to ask from next.</summary>
public class ScriptStatusResponse
{
    public ScriptStatusResponse(ScriptTicket ticket, ProcessState state, int exitCode, List<ProcessOutput> logs, long nextLogSequence)
    {
        Ticket = ticket;
        State = state;
        ExitCode = exitCode;
        Logs = logs ?? new List<ProcessOutput>();
        NextLogSequence = nextLogSequence;
    }

    public ScriptTicket Ticket { get; }
    public ProcessState State { get; }
    public int ExitCode { get; }
    public List<ProcessOutput> Logs { get; }
    public long NextLogSequence { get; }
}

/// <summary>The agent's first script service.</summary>
public interface IScriptService
{
    ScriptTicket StartScript(StartScriptCommand command);
    ScriptStatusResponse GetStatus(ScriptStatusRequest request);
    ScriptStatusResponse CancelScript(CancelScriptCommand command);
    ScriptStatusResponse CompleteScript(CompleteScriptCommand command);
}

/// <summary>Moves files to and from the agent; a download of a missing file answers null.</summary>
public interface IFileTransferService
{
    UploadResult UploadFile(string remotePath, DataStream upload);
    DataStream? DownloadFile(string remotePath);
}
