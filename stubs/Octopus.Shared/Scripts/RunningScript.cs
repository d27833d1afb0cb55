// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using System.Diagnostics;
using Octopus.Tentacle.Contracts;
using Serilog;

namespace Octopus.Shared.Scripts;

/// <summary>
/// Runs a workspace's bootstrapped script in a shell as a child process and writes its output to the
/// script log. Fully isolated scripts run one at a time in this process; scripts without isolation
/// run side by side but never beside a fully isolated one. Cancelling kills the process tree.
/// </summary>
public class RunningScript
{
    static readonly ReaderWriterLockSlim IsolationLock = new(LockRecursionPolicy.SupportsRecursion);

    readonly IShell shell;
    readonly IScriptWorkspace workspace;
    readonly IScriptLog scriptLog;
    readonly ILogger logger;
    readonly string taskId;

    public RunningScript(IShell shell, IScriptWorkspace workspace, IScriptLog scriptLog, ILogger logger, string taskId)
    {
        this.shell = shell;
        this.workspace = workspace;
        this.scriptLog = scriptLog;
        this.logger = logger;
        this.taskId = taskId;
    }

    public int ExitCode { get; private set; }

    public void Execute(CancellationToken cancellationToken)
    {
        var fullIsolation = workspace.IsolationLevel == ScriptIsolationLevel.FullIsolation;
        if (fullIsolation) IsolationLock.EnterWriteLock();
        else IsolationLock.EnterReadLock();
        try
        {
            using var writer = scriptLog.CreateWriter();
            ExitCode = Run(writer, cancellationToken);
        }
        finally
        {
            if (fullIsolation) IsolationLock.ExitWriteLock();
            else IsolationLock.ExitReadLock();
        }
    }

    int Run(IScriptLogWriter writer, CancellationToken cancellationToken)
    {
        var scriptFile = Path.ChangeExtension(workspace.BootstrapScriptFilePath, shell.ScriptFileExtension);
        File.Copy(workspace.BootstrapScriptFilePath, scriptFile, true);

        var startInfo = new ProcessStartInfo(shell.GetFullPath())
        {
            WorkingDirectory = workspace.WorkingDirectory,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        foreach (var argument in shell.GetCommandArguments(scriptFile, workspace.ScriptArguments))
            startInfo.ArgumentList.Add(argument);

        if (workspace.CustomEnvironmentVariables != null)
        {
            startInfo.Environment.Clear();
            foreach (var variable in workspace.CustomEnvironmentVariables)
                startInfo.Environment[variable.Key] = variable.Value;
        }

        if (workspace.RunAs != null)
        {
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException("A script can run as another user only on Windows.");
            startInfo.UserName = workspace.RunAs.UserName;
            startInfo.Domain = workspace.RunAs.Domain;
            startInfo.PasswordInClearText = workspace.RunAs.Password;
            startInfo.LoadUserProfile = true;
        }

        var sync = new object();
        void Write(ProcessOutputSource source, string? line)
        {
            if (line == null) return;
            lock (sync) writer.WriteOutput(source, line);
        }

        logger.Verbose("Task {TaskId}: running {Shell} with script {ScriptFile}", taskId, startInfo.FileName, scriptFile);
        using var process = new Process { StartInfo = startInfo };
        process.OutputDataReceived += (_, e) => Write(ProcessOutputSource.StdOut, e.Data);
        process.ErrorDataReceived += (_, e) => Write(ProcessOutputSource.StdErr, e.Data);
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        using (cancellationToken.Register(() =>
               {
                   try
                   {
                       if (!process.HasExited) process.Kill(true);
                   }
                   catch (InvalidOperationException)
                   {
                       // it ended meanwhile
                   }
               }))
        {
            process.WaitForExit();
        }

        if (cancellationToken.IsCancellationRequested)
            Write(ProcessOutputSource.StdErr, "The script was canceled.");
        logger.Verbose("Task {TaskId}: the script exited with code {ExitCode}", taskId, process.ExitCode);
        return process.ExitCode;
    }
}
