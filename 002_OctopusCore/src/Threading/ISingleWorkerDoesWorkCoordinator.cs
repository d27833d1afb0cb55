using Octopus.Core.Extensions;

namespace Octopus.Core.Threading
{
    /// <summary>
    /// T is a reference type, so waiters can receive null when the worker fails, though DoWork
    /// returns Task&lt;T&gt;. Finished work is removed, so a later call with the same key runs the
    /// work again.
    /// </summary>
    public interface ISingleWorkerDoesWorkCoordinator<T>
        where T : class
    {
        /// <summary>
        /// Given a key, ensure that only one worker is doing the work.  All waiters (those who are not doing the work)
        /// will wait until completion and receive the same result as the worker doing the work.
        /// </summary>
        /// <remarks>
        /// This helps avoid requests stampede.
        ///
        /// If the worker task fails, then all the waiters will receive a null result.
        ///
        /// Also, the work is deleted after its performed.
        /// </remarks>
        Task<T> DoWork(string key, Func<CancellationToken, Task<T>> workerTask, Action logAction, CancellationToken cancellationToken);
    }
}
