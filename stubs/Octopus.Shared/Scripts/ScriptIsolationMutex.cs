// Stand-in for the shared library's script isolation mutex (outside code that no registry here serves): written from this program's calls.
using Octopus.Tentacle.Contracts;
using Serilog;

namespace Octopus.Shared.Scripts;

/// <summary>
/// Keeps scripts that share a mutex name apart inside this process: a FullIsolation script runs
/// alone, NoIsolation scripts run beside each other but not beside a FullIsolation one. The lock
/// is held until the returned handle is disposed, from whichever thread that happens.
/// </summary>
public static class ScriptIsolationMutex
{
    const string DefaultMutexName = "ScriptIsolation";
    static readonly TimeSpan WaitMessageInterval = TimeSpan.FromSeconds(30);
    static readonly Dictionary<string, KeyedLock> Locks = new(StringComparer.Ordinal);

    public static IDisposable Acquire(ScriptIsolationLevel isolation, Action<string> taskLog)
        => Acquire(isolation, null, DefaultMutexName, taskLog, string.Empty, CancellationToken.None);

    public static IDisposable Acquire(ScriptIsolationLevel isolation,
        TimeSpan? timeout,
        string mutexName,
        Action<string> taskLog,
        string taskId,
        CancellationToken cancellationToken)
        => Acquire(isolation, timeout, mutexName, taskLog, taskId, cancellationToken, null);

    public static IDisposable Acquire(ScriptIsolationLevel isolation,
        TimeSpan? timeout,
        string mutexName,
        Action<string> taskLog,
        string taskId,
        CancellationToken cancellationToken,
        ILogger? logger)
    {
        var name = string.IsNullOrWhiteSpace(mutexName) ? DefaultMutexName : mutexName;
        KeyedLock keyedLock;
        lock (Locks)
        {
            if (!Locks.TryGetValue(name, out keyedLock!))
                Locks[name] = keyedLock = new KeyedLock();
        }

        var exclusive = isolation == ScriptIsolationLevel.FullIsolation;
        var wait = timeout is null || timeout.Value == Timeout.InfiniteTimeSpan || timeout.Value < TimeSpan.Zero
            ? (TimeSpan?)null
            : timeout.Value;

        logger?.Debug("Task {TaskId} waiting for the {Kind} script isolation mutex {MutexName}", taskId, exclusive ? "exclusive" : "shared", name);
        keyedLock.Enter(exclusive, wait, name, taskLog, cancellationToken);
        logger?.Debug("Task {TaskId} acquired the script isolation mutex {MutexName}", taskId, name);

        return new Releaser(keyedLock, exclusive);
    }

    sealed class KeyedLock
    {
        readonly object gate = new();
        int readers;
        bool writer;

        public void Enter(bool exclusive, TimeSpan? timeout, string name, Action<string> taskLog, CancellationToken cancellationToken)
        {
            var started = DateTime.UtcNow;
            var nextMessage = started;
            using var registration = cancellationToken.Register(() =>
            {
                lock (gate) Monitor.PulseAll(gate);
            });

            lock (gate)
            {
                while (exclusive ? writer || readers > 0 : writer)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var now = DateTime.UtcNow;
                    if (timeout is { } limit && now - started >= limit)
                        throw new TimeoutException($"Could not acquire the script isolation mutex '{name}' within {limit}.");

                    if (now >= nextMessage)
                    {
                        taskLog($"Waiting for the script isolation mutex '{name}': another script is running.");
                        nextMessage = now + WaitMessageInterval;
                    }

                    var slice = WaitMessageInterval;
                    if (timeout is { } remainingLimit)
                    {
                        var remaining = remainingLimit - (now - started);
                        if (remaining < slice) slice = remaining < TimeSpan.Zero ? TimeSpan.Zero : remaining;
                    }

                    Monitor.Wait(gate, slice);
                }

                cancellationToken.ThrowIfCancellationRequested();
                if (exclusive) writer = true;
                else readers++;
            }
        }

        public void Exit(bool exclusive)
        {
            lock (gate)
            {
                if (exclusive) writer = false;
                else readers--;
                Monitor.PulseAll(gate);
            }
        }
    }

    sealed class Releaser : IDisposable
    {
        readonly KeyedLock keyedLock;
        readonly bool exclusive;
        int disposed;

        public Releaser(KeyedLock keyedLock, bool exclusive)
        {
            this.keyedLock = keyedLock;
            this.exclusive = exclusive;
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) == 0)
                keyedLock.Exit(exclusive);
        }
    }
}
