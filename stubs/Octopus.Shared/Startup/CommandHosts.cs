// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using Octopus.Shared.Internals.Options;
using Serilog;

namespace Octopus.Shared.Startup;

/// <summary>
/// Runs a command in a console window: prints the program's name, starts the command and, while the
/// command wants the process kept up, waits until the user presses Ctrl+C (or the process is told
/// to stop), then shuts down.
/// </summary>
public class ConsoleHost : ICommandHost
{
    public const string ConsoleSwitchExample = "--console";

    readonly ILogger logger;
    readonly string displayName;
    readonly ManualResetEventSlim stopped = new(false);
    int stopRequested;

    public ConsoleHost(IConsoleWriter console, ILogger logger, string displayName)
    {
        Console = console;
        this.logger = logger;
        this.displayName = displayName;
    }

    public IConsoleWriter Console { get; }

    /// <summary>Adds the switch that asks for a console host even where the command could run as a service.</summary>
    public static OptionSet AddConsoleSwitch(OptionSet options, Action<string>? onConsole = null)
        => options.Add("console", "Don't attempt to run as a service, even if the user is non-interactive", v => onConsole?.Invoke(v));

    public static bool HasConsoleSwitch(OptionSet options) => options.Any(o => o.Names.Contains("console", StringComparer.OrdinalIgnoreCase));

    public async Task Run(Func<Task> start, Func<Task> shutdown)
    {
        logger.Information("{DisplayName}", displayName);
        // Shut down only once the command has run: a failure goes to the caller's error handling,
        // which logs it while the logs are still open (the program's exit shuts them down after).
        try
        {
            await start();
        }
        catch
        {
            // A command that failed to start has nothing to shut down, not even at process exit.
            Interlocked.Exchange(ref stopRequested, 1);
            throw;
        }
        await Stop(shutdown);
    }

    public void WaitForUserToExit()
    {
        Console.WriteLine("Running. Press <Ctrl+C> to stop.");
        stopped.Wait();
    }

    public async Task Stop(Func<Task> shutdown)
    {
        // Ctrl+C, the process's exit and the end of the command may each ask; the first one shuts down.
        if (Interlocked.Exchange(ref stopRequested, 1) == 1) return;
        await shutdown();
        stopped.Set();
    }

    public void OnExit(int exitCode)
    {
        if (exitCode != 0)
            logger.Debug("Exiting with code {ExitCode}", exitCode);
    }
}

/// <summary>Runs a command with nobody at the console: it never waits for a key, it returns when the command has finished starting (or is stopped).</summary>
public class NoninteractiveHost : ICommandHost
{
    readonly ManualResetEventSlim stopped = new(false);
    int stopRequested;

    public NoninteractiveHost(IConsoleWriter console)
    {
        Console = console;
    }

    public IConsoleWriter Console { get; }

    public async Task Run(Func<Task> start, Func<Task> shutdown)
    {
        // Shut down only once the command has run: a failure goes to the caller's error handling,
        // which logs it while the logs are still open (the program's exit shuts them down after).
        try
        {
            await start();
        }
        catch
        {
            // A command that failed to start has nothing to shut down, not even at process exit.
            Interlocked.Exchange(ref stopRequested, 1);
            throw;
        }
        await Stop(shutdown);
    }

    /// <summary>Keeps the process up until it is told to stop (there is no user to press a key).</summary>
    public void WaitForUserToExit() => stopped.Wait();

    public async Task Stop(Func<Task> shutdown)
    {
        // Ctrl+C, the process's exit and the end of the command may each ask; the first one shuts down.
        if (Interlocked.Exchange(ref stopRequested, 1) == 1) return;
        await shutdown();
        stopped.Set();
    }

    public void OnExit(int exitCode)
    {
    }
}

/// <summary>
/// Runs a command for as long as a named mutex is held by the process that started this one (a
/// setup program): once that mutex is released or abandoned, the command is stopped.
/// </summary>
public class MutexHost : ICommandHost
{
    readonly string monitorMutexName;
    readonly ILogger logger;
    readonly ManualResetEventSlim stopped = new(false);
    readonly CancellationTokenSource stopMonitoring = new();

    public MutexHost(string monitorMutexName, IConsoleWriter console, ILogger logger)
    {
        this.monitorMutexName = monitorMutexName;
        Console = console;
        this.logger = logger;
    }

    public IConsoleWriter Console { get; }

    public async Task Run(Func<Task> start, Func<Task> shutdown)
    {
        var monitor = Task.Run(() => WaitForMutexRelease(shutdown));
        try
        {
            await start();
            await Stop(shutdown);
        }
        catch
        {
            // A command that failed to start has nothing to shut down, not even at process exit.
            lock (stopped) stopped.Set();
            throw;
        }
        finally
        {
            stopMonitoring.Cancel();
            await monitor;
        }
    }

    async Task WaitForMutexRelease(Func<Task> shutdown)
    {
        try
        {
            if (!Mutex.TryOpenExisting(monitorMutexName, out var mutex))
            {
                logger.Warning("The mutex {MutexName} to monitor does not exist; stopping", monitorMutexName);
                await Stop(shutdown);
                return;
            }

            using (mutex)
            {
                while (!stopMonitoring.IsCancellationRequested)
                {
                    bool acquired;
                    try
                    {
                        acquired = mutex.WaitOne(TimeSpan.FromSeconds(1));
                    }
                    catch (AbandonedMutexException)
                    {
                        acquired = true;
                    }

                    if (!acquired) continue;

                    mutex.ReleaseMutex();
                    logger.Information("The mutex {MutexName} was released; stopping", monitorMutexName);
                    await Stop(shutdown);
                    return;
                }
            }
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Could not monitor the mutex {MutexName}", monitorMutexName);
        }
    }

    public void WaitForUserToExit() => stopped.Wait();

    public async Task Stop(Func<Task> shutdown)
    {
        lock (stopped)
        {
            if (stopped.IsSet) return;
            stopped.Set();
        }
        await shutdown();
    }

    public void OnExit(int exitCode)
    {
    }
}

/// <summary>
/// Runs a command as a Windows service. Plain stand-in: the service control manager is not
/// rebuilt here, so the command runs as it would in a console with nobody at it and keeps the
/// process up until it is told to stop; on other systems this host is never chosen.
/// </summary>
public class WindowsServiceHost : ICommandHost
{
    readonly ILogger logger;
    readonly ManualResetEventSlim stopped = new(false);
    int stopRequested;

    public WindowsServiceHost(IConsoleWriter console, ILogger logger)
    {
        Console = console;
        this.logger = logger;
    }

    public IConsoleWriter Console { get; }

    public async Task Run(Func<Task> start, Func<Task> shutdown)
    {
        logger.Warning("The Windows service host is not available in this build; the service runs without the service control manager");
        // Shut down only once the command has run: a failure goes to the caller's error handling,
        // which logs it while the logs are still open (the program's exit shuts them down after).
        try
        {
            await start();
        }
        catch
        {
            // A command that failed to start has nothing to shut down, not even at process exit.
            Interlocked.Exchange(ref stopRequested, 1);
            throw;
        }
        await Stop(shutdown);
    }

    public void WaitForUserToExit() => stopped.Wait();

    public async Task Stop(Func<Task> shutdown)
    {
        // Ctrl+C, the process's exit and the end of the command may each ask; the first one shuts down.
        if (Interlocked.Exchange(ref stopRequested, 1) == 1) return;
        await shutdown();
        stopped.Set();
    }

    public void OnExit(int exitCode)
    {
    }
}
