/*
 * Dispatches on the two snapshot kinds, release and runbook snapshot, in both sync and async
 * forms. The synchronous Switch and Match wrap their delegates as completed tasks and block on the
 * async versions with AsSync and no cancellation. SwitchAsync is built on the synchronous Match,
 * passing task-returning lambdas so that Match returns the chosen task, which is then awaited; the
 * true result exists only to satisfy Match's type parameter. MatchAsync holds the actual type
 * test.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;

namespace Octopus.Core.Model.Projects
{
    public static class SnapshotMatchExtensionMethods
    {
        public static void Switch(this ISnapshot snapshot, Action<Release> releaseAction, Action<RunbookSnapshot> runbookSnapshotAction)
        {
            SwitchAsync(
                snapshot,
                async (d, _) =>
                {
                    // The callback runs synchronously; awaiting the completed task only lets the
                    // lambda be async.
                    await Task.CompletedTask;
                    releaseAction(d);
                },
                async (r, _) =>
                {
                    await Task.CompletedTask;
                    runbookSnapshotAction(r);
                },
                CancellationToken.None).AsSync();
        }

        public static T Match<T>(this ISnapshot snapshot, Func<Release, T> releaseAction, Func<RunbookSnapshot, T> runbookSnapshotAction)
        {
            return MatchAsync(
                    snapshot,
                    (d, _) => Task.FromResult(releaseAction(d)),
                    (r, _) => Task.FromResult(runbookSnapshotAction(r)),
                    CancellationToken.None)
                .AsSync();
        }

        public static async Task SwitchAsync(this ISnapshot snapshot, Func<Release, CancellationToken, Task> releaseAction, Func<RunbookSnapshot, CancellationToken, Task> runbookSnapshotAction, CancellationToken cancellationToken)
        {
            await snapshot.Match(
                async d =>
                {
                    await releaseAction.Invoke(d, cancellationToken);
                    return true;
                },
                async o =>
                {
                    await runbookSnapshotAction.Invoke(o, cancellationToken);
                    return true;
                });
        }

        public static async Task<T> MatchAsync<T>(this ISnapshot snapshot, Func<Release, CancellationToken, Task<T>> releaseAction, Func<RunbookSnapshot, CancellationToken, Task<T>> runbookSnapshotAction, CancellationToken cancellationToken)
        {
            switch (snapshot)
            {
                case Release release:
                    return await releaseAction(release, cancellationToken);
                case RunbookSnapshot runbookSnapshot:
                    return await runbookSnapshotAction(runbookSnapshot, cancellationToken);
                default:
                    // Any snapshot that is neither a Release nor a RunbookSnapshot throws here, so
                    // every other method in this class fails the same way.
                    throw new ArgumentOutOfRangeException(nameof(snapshot));
            }
        }
    }
}
