/*
 * Extension helpers over synchronous and async sequences. Most are lazy pass-throughs that run a
 * side effect per item (Do, DoAsync, ApplyAsync) and do nothing until something enumerates them,
 * which is the job of Done and DoneAsync. The parallel variants read the whole source first,
 * starting each item's work as it is read, optionally bounded by a per-call semaphore, then yield
 * results in source order rather than completion order. The rest covers paging streams, set-style
 * comparison, duplicate detection by a selected key, depth-first flattening and grouping runs of
 * adjacent items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;
using Octopus.Shared.Util;

namespace Octopus.Core.Extensions
{
    public static class EnumerableExtensionMethods
    {
        /// <summary>
        /// Counts the source and then skips, so the source is enumerated twice. With 5 items and
        /// numberOfItems 2 it skips 3 and yields the last 2; with numberOfItems 10 the Max clamps
        /// the skip to 0 and all 5 come back.
        /// </summary>
        public static IEnumerable<TSource> TakeLast<TSource>(this IEnumerable<TSource> source, int numberOfItems) => source.Skip(Math.Max(0, source.Count() - numberOfItems));

        /// <summary>
        /// Copies the items into a new list, so later changes to the source do not show through.
        /// </summary>
        public static IReadOnlyList<TSource> ToReadOnlyList<TSource>(this IEnumerable<TSource> source) => source.ToList();

        /// <summary>
        /// The item is captured when this is called, so every enumeration of the result yields that
        /// same single item.
        /// </summary>
        public static IEnumerable<TSource> Yield<TSource>(this TSource item)
        {
            yield return item;
        }

        /// <summary>A list holding the one item.</summary>
        public static List<TSource> AsList<TSource>(this TSource item) => new() { item };

        /// <summary>
        /// Runs the action on each item in source order, each finishing before its item is yielded.
        /// </summary>
        public static async IAsyncEnumerable<T> ApplyAsync<T>(this IEnumerable<T> items, Func<T, CancellationToken, Task> action, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            foreach (var item in items)
            {
                // Checked before each action starts, so an action already running is not
                // interrupted here; the action also receives the token itself.
                cancellationToken.ThrowIfCancellationRequested();
                await action(item, cancellationToken);
                yield return item;
            }
        }

        /// <summary>
        /// Three items "a", "b", "c" give "a, b or c", and two give "a or b". The sequence is
        /// enumerated several times. For an empty sequence the Count check fails and Last throws
        /// InvalidOperationException.
        /// </summary>
        public static string OrList(this IEnumerable<string> items)
        {
            if (items.Count() == 1)
                return items.Single();

            return string.Join(", ", items.Take(items.Count() - 1)) + " or " + items.Last();
        }

        public static T? OnlyOrDefault<T>(this IEnumerable<T> source, Func<T, bool> predicate)
        {
            return source.Where(predicate).OnlyOrDefault();
        }

        /// <summary>
        /// Lazy: the action runs only as the result is enumerated, and runs again on every
        /// re-enumeration, so chains usually end in Done.
        /// </summary>
        public static IEnumerable<T> Do<T>(this IEnumerable<T> items, Action<T> action)
        {
            return items.Select(item =>
            {
                action(item);
                return item;
            });
        }

        /// <summary>
        /// The index is the zero-based position that Select supplies.
        /// </summary>
        public static IEnumerable<T> Do<T>(this IEnumerable<T> items, Action<T, int> action)
        {
            return items.Select((item, index) =>
            {
                action(item, index);
                return item;
            });
        }
        /// <summary>
        /// Pulls every item and discards it, only to force the side effects of lazy chains such as
        /// Do.
        /// </summary>
        public static void Done<T>(this IEnumerable<T> items)
        {
            using var enumerator = items.GetEnumerator();
            while (enumerator.MoveNext())
            {}
        }

        public static async IAsyncEnumerable<T> DoAsync<T>(this IAsyncEnumerable<T> items, Func<T, CancellationToken, Task> action, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // WithCancellation hands the token to the source's enumerator, so the source can
            // observe cancellation as well as the action.
            await foreach (var item in items.WithCancellation(cancellationToken))
            {
                await action(item, cancellationToken);
                yield return item;
            }
        }

        public static async IAsyncEnumerable<T> DoAsync<T>(this IAsyncEnumerable<T> items, Func<T, Task> action)
        {
            await foreach (var item in items)
            {
                await action(item);
                yield return item;
            }
        }

        public static async IAsyncEnumerable<T> DoAsync<T>(this IAsyncEnumerable<T> items, Func<T, CancellationToken, Task> action)
        {
            await foreach (var item in items)
            {
                // The action gets CancellationToken.None, so it cannot be cancelled through this
                // method.
                await action(item, CancellationToken.None);
                yield return item;
            }
        }

        /// <summary>
        /// Works the same as <see cref="DoAsync{T}(System.Collections.Generic.IAsyncEnumerable{T},System.Func{T,System.Threading.Tasks.Task})"/>
        /// but allows at most <paramref name="maxDegreeOfParallelism"/> async calls of <paramref name="action"/> to happen in parallel.
        /// </summary>
        public static async IAsyncEnumerable<T> DoThrottled<T>(this IAsyncEnumerable<T> items, Func<T, CancellationToken, Task> action, int maxDegreeOfParallelism, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // Initial and maximum counts are both maxDegreeOfParallelism, giving that many free
            // slots. A value below 1 makes the constructor throw, and that happens on the first
            // MoveNextAsync because the iterator body runs lazily.
            using var semaphore = new SemaphoreSlim(maxDegreeOfParallelism, maxDegreeOfParallelism);

            // Kicks off the async methods but limits the amount to maxDegreeOfParallelism. Since the kicked off work
            // is not `await`ed, it does not delay the `yield` to the response stream
            Task<T> WaitAndCall(T item)
            {
                // We need to Task.Run here to kick off the task on a new thread. If we don't, it will just run on
                // this thread until we hit the first `await`.
                return Task.Run(async () =>
                {
                    // We need to `await` the Wait call on thread pool otherwise it will hold the calling thread (and locks). This function should *not* be marked async.
                    await semaphore.WaitAsync(cancellationToken);
                    // Release sits in finally so a failing action still frees its slot; otherwise
                    // later items would wait forever.
                    try
                    {
                        await action(item, cancellationToken);
                    }
                    finally
                    {
                        semaphore.Release();
                    }

                    return item;
                }, cancellationToken);
            }

            // `await` for all the items to be kicked off. Will limit the number of actual actions being executed in parallel.
            var awaitedItems = await items.Select(WaitAndCall).ToArrayAsync(cancellationToken);

            // Allows all the items (tasks) to be completed
            foreach (var item in awaitedItems)
            {
                // Awaiting in array order yields results in source order even if later items
                // finish first. An exception from an action is rethrown here when its item is
                // reached.
                yield return await item;
            }
        }

        /// <summary>
        /// A version of <see cref="Select{TInput,TOutput}(System.Collections.Generic.IAsyncEnumerable{TInput},System.Func{TInput,System.Threading.Tasks.Task{TOutput}})"/>
        /// that allows operations within to be async, but ensures that they do not exceed a certain level of
        /// parallelism.
        /// </summary>
        public static async IAsyncEnumerable<TOutput> SelectAwaitParallelWithCancellation<TInput, TOutput>(
            this IAsyncEnumerable<TInput> items,
            Func<TInput, CancellationToken, Task<TOutput>> action,
            int maxDegreeOfParallelism,
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // Same slot rule as in DoThrottled: the semaphore count sets how many actions may be
            // past WaitAsync at once.
            using var semaphore = new SemaphoreSlim(maxDegreeOfParallelism, maxDegreeOfParallelism);

            // Without Task.Run, each call runs on the enumerating thread until its first await.
            // With maxDegreeOfParallelism 2 and inputs a, b, c, a and b take both slots, and c
            // waits in WaitAsync until one of them releases.
            async Task<TOutput> WaitAndCall(TInput input)
            {
                await semaphore.WaitAsync(cancellationToken);
                try
                {
                    return await action(input, cancellationToken);
                }
                finally
                {
                    semaphore.Release();
                }
            }

            var tasks = await items.Select(WaitAndCall).ToArrayAsync(cancellationToken);

            foreach (var task in tasks)
            {
                yield return await task;
            }
        }

        public static async IAsyncEnumerable<TOutput> SelectAwaitParallelWithCancellation<TInput, TOutput>(
            this IAsyncEnumerable<TInput> items,
            Func<TInput, CancellationToken, Task<TOutput>> action,
            [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            // No limit here: every action starts as its input is read, so all may be in flight
            // together.
            var tasks = await items.Select(async input => await action(input, cancellationToken)).ToArrayAsync(cancellationToken);

            foreach (var task in tasks)
            {
                yield return await task;
            }
        }

        public static async Task DoneAsync<T>(this IAsyncEnumerable<T> items, CancellationToken cancellationToken)
        {
            // The token goes to GetAsyncEnumerator, so cancellation depends on the source
            // honouring it.
            await using var enumerator = items.GetAsyncEnumerator(cancellationToken);
            while (await enumerator.MoveNextAsync())
            {
            }
        }

        public static IEnumerable<T> NotNullAndLog<T>(this IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                // A null item is not yielded; the ShouldNeverHappen call is made instead and
                // enumeration carries on with the next item.
                if (item == null)
                    ShouldNeverHappen.ThisShouldNeverHappen.Since("2020-06-26").But("an element in a collection was unexpectedly null");
                else
                    yield return item;
            }
        }

        /// <summary>
        /// Pre-order: each item comes before all of its descendants, and the children of the first
        /// item are finished before the second item. No visited set is kept, so childrenFunc must
        /// describe an acyclic structure.
        /// </summary>
        public static IEnumerable<T> DepthFirst<T>(this IEnumerable<T> items, Func<T, IEnumerable<T>> childrenFunc)
        {
            foreach (var item in items)
            {
                yield return item;

                foreach (var child in childrenFunc(item).DepthFirst(childrenFunc))
                {
                    yield return child;
                }
            }
        }

        public static IAsyncEnumerable<T> WhereNotNull<T>(this IAsyncEnumerable<T> items) where T : class
            => items.Where(i => i != null);
        
        public static T[] NotNullAndLog<T>(this T[] items) => ((IEnumerable<T>)items).NotNullAndLog().ToArray();
        
        /// <summary>
        /// Calls nextPage repeatedly until it returns a page that None reports empty. nextPage
        /// itself must advance between calls, since nothing is passed to it.
        /// </summary>
        public static IEnumerable<T> Stream<T>(Func<T[]> nextPage)
        {
            while (true)
            {
                var page = nextPage();
                if (page.None())
                    yield break;
                foreach (var element in page)
                    yield return element;
            }
        }

        /// <summary>
        /// Exclude a specific value from an array.
        /// </summary>
        public static IEnumerable<T> Except<T>(this IEnumerable<T> items, T item, IEqualityComparer<T> comparer) => items.Except(new[] { item }, comparer);
        
        /// <summary>
        /// Same loop as the array overload, but the page is enumerated once by None and again by
        /// the foreach.
        /// </summary>
        public static IEnumerable<T> Stream<T>(Func<IEnumerable<T>> nextPage)
        {
            while (true)
            {
                var page = nextPage();
                if (page.None())
                    break;
                foreach (var element in page)
                    yield return element;
            }
        }

        /// <summary>
        /// Set comparison with the default equality comparer, so order and repeat counts are
        /// ignored. For example, [1, 1, 2] and [2, 1] count as having the same elements.
        /// </summary>
        public static bool HasSameElementsAs<T>(this IEnumerable<T> a, IEnumerable<T> b)
        {
            var aExceptB = a.Except(b);
            var bExceptA = b.Except(a);
            if (aExceptB.Any()) return false;
            if (bExceptA.Any()) return false;

            return true;
        }

        /// <summary>
        /// These overloads read Count directly instead of enumerating.
        /// </summary>
        public static bool Any<T>(this ReferenceCollection<T> list) =>
            list.Count > 0;

        public static bool Any<T>(this System.Collections.Immutable.ImmutableList<T> list) =>
            list.Count > 0;

        public static bool Any<T>(this System.Collections.Immutable.IImmutableList<T> list) =>
            list.Count > 0;

        public static bool None<T>(this ReferenceCollection<T> list) =>
            list.Count == 0;

        public static bool None<T>(this System.Collections.Immutable.ImmutableList<T> list) =>
            list.Count == 0;

        public static bool None<T>(this System.Collections.Immutable.IImmutableList<T> list) =>
            list.Count == 0;

        public static bool HasDuplicates<T>(this IEnumerable<T> items,
            Func<T, string> selector,
            out string[] duplicates,
            IEqualityComparer<string>? equalityComparer = null)
        {
            // With a comparer such as StringComparer.OrdinalIgnoreCase, "Foo" and "foo" clash
            // here. A null comparer falls back to the default. duplicateNames uses the default
            // comparer.
            var mixedCaseNames = new HashSet<string>(equalityComparer);
            var duplicateNames = new HashSet<string>();

            foreach (var item in items)
            {
                var itemName = selector(item);
                // Items whose selected key is null are left out of the check.
                if (itemName is not null)
                {
                    if (!mixedCaseNames.Add(itemName))
                    {
                        // TryGetValue returns the stored first-seen spelling, so "Foo", "foo",
                        // "FOO" reports "Foo" once.
                        if (mixedCaseNames.TryGetValue(itemName, out var clashing))
                            duplicateNames.Add(clashing);
                    }
                }
            }

            duplicates = duplicateNames.ToArray();
            return duplicates.Any();
        }

        /// <summary>
        /// Each item is compared with the item just before it, not with the first item of its
        /// group. With match (a, b) =&gt; b == a + 1, the items 1, 2, 3, 7, 8 give [1, 2, 3] and
        /// [7, 8]. An empty source yields no groups.
        /// </summary>
        public static IEnumerable<List<T>> GroupConsecutiveMatches<T>(this IEnumerable<T> items, Func<T, T, bool> match)
        {

            using var strIter = items.GetEnumerator();
            if (strIter.MoveNext())
            {
                T matchItem = strIter.Current;
                var temp = new List<T>(1);
                // SetCount grows the list to one slot, which the span write then fills with the
                // group's first item.
                CollectionsMarshal.SetCount(temp, 1);
                CollectionsMarshal.AsSpan(temp)[0] = matchItem;
                while (strIter.MoveNext())
                {
                    var current = strIter.Current;

                    if (match(matchItem, current))
                        temp.Add(current);
                    else
                    {
                        // A new list is started after each yield, so lists already handed out are
                        // never changed afterwards.
                        yield return temp;
                        temp = new List<T>(1);
                        CollectionsMarshal.SetCount(temp, 1);
                        CollectionsMarshal.AsSpan(temp)[0] = current;
                    }

                    matchItem = current;
                }

                // The last group is yielded here because the loop only yields when a match fails.
                yield return temp;
            }
        }
    }
}
