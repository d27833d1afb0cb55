using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Nito.AsyncEx.Synchronous;

namespace Octopus.Core.Extensions
{
    /// <summary>
    /// Use this class when you HAVE to run async code synchronously or you have a lot of async code you would like to run at the same time
    /// Make sure not to call AsSync in an async flow but ConfigureAwait(false) where it makes sense
    /// </summary>
    [DebuggerStepThrough]
    public static class TaskExtensionMethods
    {
        public static void AsSync(this Task task)
        {
            task.WaitAndUnwrapException();
        }

        public static T AsSync<T>(this Task<T> task)
        {
            return task.WaitAndUnwrapException();
        }

        public static void AsSync(this Task task, TimeSpan timeout)
        {
            // The token only stops the wait; the task keeps running after the timeout, and an
            // OperationCanceledException is thrown to the caller.
            using (var cancellationTokenSource = new CancellationTokenSource(timeout))
            {
                task.WaitAndUnwrapException(cancellationTokenSource.Token);
            }
        }

        /// <summary>
        /// Waits synchronously for the task, giving up on the wait once the timeout has elapsed.
        /// </summary>
        /// <param name="task"></param>
        /// <param name="timeout"></param>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public static T AsSync<T>(this Task<T> task, TimeSpan timeout)
        {
            using (var cancellationTokenSource = new CancellationTokenSource(timeout))
            {
                return task.WaitAndUnwrapException(cancellationTokenSource.Token);
            }
        }

        public static T AsSync<T>(this ValueTask<T> task)
        {
            // Blocks the calling thread on the ValueTask's result without the exception unwrapping
            // of the Task overloads.
            return task.GetAwaiter().GetResult();
        }

        public static async Task WhenAll(this IEnumerable<ConfiguredTaskAwaitable> tasks, CancellationToken cancellationToken)
        {
            // The cancellation token only prevents the delegate from starting; once it runs, the
            // awaits are not cancelled.
            await Task.Run(async () =>
            {
                var toWait = tasks.ToArray();
                // The tasks are awaited one by one, so the first failure is thrown and later
                // failures go unobserved; tasks already started still run at the same time.
                foreach (var t in toWait)
                {
                    await t;    
                }
            }, cancellationToken).ConfigureAwait(false);
        }

        public static async Task<T[]> WhenAll<T>(this IEnumerable<ConfiguredTaskAwaitable<T>> tasks, CancellationToken cancellationToken)
        {
            return await Task.Run(async () =>
            {
                var toWait = tasks.ToArray();
                var results = new List<T>();
                foreach (var t in toWait)
                {
                    var result = await t;
                    results.Add(result);
                }

                // The results keep the order of the input sequence, not the order in which tasks
                // complete.
                return results.ToArray();
            }, cancellationToken).ConfigureAwait(false);
        }
    }
}
