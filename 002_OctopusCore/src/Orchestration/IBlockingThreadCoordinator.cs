using System;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Orchestration;

/// <summary>
/// Outcome of Pause: pulsed by another party, timed out, or the coordinator was disposed while
/// waiting.
/// </summary>
public enum BlockingThreadCoordinatorResult
{
    Pulsed,
    TimedOut,
    Disposed
}

/// <summary>
///  For use when a thread need to wait for another processor in the same process to complete some work.
///  The use case should be limited to situations where a task is guaranteed to be completed by another process.
///  Because if the blocking thread isn't awoken the thread is leaked.
/// </summary>
public interface IBlockingThreadCoordinator
{
    /// <summary>
    /// Pulse's the thread after another process has completed it's actions
    /// </summary>
    /// <param name="key">The key identifying the blocking thread</param>
    void Pulse(string key);

    /// <summary>
    /// Blocks the thread until another process pulses the pause thread's key
    /// </summary>
    /// <param name="key">The key identifying the blocking thread</param>
    /// <param name="timeout">When to timeout waiting for another process to pulse the thread</param>
    /// <param name="removeKeyOnCompletion">When to remove the coordinator resource on a successful pause</param>
    /// <param name="cancellationToken">Cancellation Token</param>
    Task<BlockingThreadCoordinatorResult> Pause(string key, TimeSpan timeout, bool removeKeyOnCompletion, CancellationToken cancellationToken);

    void Dispose();
}
