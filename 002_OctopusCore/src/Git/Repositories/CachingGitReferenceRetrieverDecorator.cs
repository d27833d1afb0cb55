/*
 * Caches the Git references returned by an inner retriever and decides when to refetch by using a
 * high watermark row stored in the database under an id derived from the repository URI.
 * References asks the observer whether the cache is stale. If it is, References fetches from the
 * inner retriever, hashes the result, and records that hash and the fetch time through Set.
 * Instances for the same URI share the row, so a fetch by one moves the watermark and makes the
 * others refetch on their next call. InvalidateReferences deletes the row and clears the local
 * hash, which forces the next References call to fetch.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Git.Credentials;
using Octopus.Git.Repositories.References;
using Octopus.Time;
using Polly;
using Serilog;

namespace Octopus.Core.Git.Repositories
{
    public class CachingGitReferenceRetrieverDecorator : IGitReferenceRetriever
    {
        private readonly IClock clock;
        private readonly IGitReferenceRetriever inner;
        /// <summary>
        /// Held per instance and served unchanged while the watermark still matches. It starts
        /// empty, but the empty local hash forces a fetch before it is ever returned.
        /// </summary>
        private GitRepositoryReference[] cachedReferences;
        private readonly HighWatermarkObserver highWatermarkObserver;

        public CachingGitReferenceRetrieverDecorator(Uri uri, ISystemScopedUnitOfWorkExecutorProvider scopedUnitOfWorkExecutorProvider, IClock clock,
            IGitReferenceRetriever inner)
        {
            this.clock = clock;
            this.inner = inner;
            cachedReferences = Array.Empty<GitRepositoryReference>();
            // The 30 is the cache lifetime in seconds, which HasExpiredOrMoved adds to the stored
            // LastUpdated.
            highWatermarkObserver = new HighWatermarkObserver(uri, 30, scopedUnitOfWorkExecutorProvider, clock);
        }

        public async Task InvalidateReferences(CancellationToken cancellationToken)
        {
            await highWatermarkObserver.Reset(cancellationToken);
        }

        public async Task<IEnumerable<GitRepositoryReference>> References(IRepositoryGitCredential credential, CancellationToken cancellationToken)
        {
            // A true answer covers a first call, a call after a reset, a missing or expired
            // watermark, or a watermark written by another instance with a different hash.
            if (!await highWatermarkObserver.HasExpiredOrMoved(cancellationToken)) return cachedReferences;

            // Taken before the fetch. Set writes the row only when this time is later than the
            // stored LastUpdated, so a fetch that started earlier cannot overwrite a newer result.
            var fetchedAt = clock.GetUtcTime();
            cachedReferences = (await inner.References(credential, cancellationToken)).ToArray();

            // Each reference becomes "reference:target," and the joined string is SHA-256 hashed;
            // for refs main→a1 and dev→b2 the input is "main:a1,dev:b2,". The order from the inner
            // retriever is part of the hash, so the same set in another order counts as a change.
            var referenceHash = string.Join(string.Empty, cachedReferences.Select(gitRef => $"{gitRef.Reference}:{gitRef.Target},")).ToString().ToSha256();
            await highWatermarkObserver.Set(referenceHash, fetchedAt, cancellationToken);
            return cachedReferences;
        }

        /// <summary>
        /// Keeps the hash this instance last stored and compares it with the shared database row
        /// for the URI.
        /// </summary>
        public class HighWatermarkObserver
        {
            private readonly Uri uri;
            private readonly int cacheTimeout;
            private readonly ISystemScopedUnitOfWorkExecutorProvider scopedUnitOfWorkExecutorProvider;
            private readonly IClock clock;
            private readonly string highWatermarkId;

            public HighWatermarkObserver(Uri uri, int cacheTimeout, ISystemScopedUnitOfWorkExecutorProvider scopedUnitOfWorkExecutorProvider, IClock clock)
            {
                this.uri = uri;
                this.cacheTimeout = cacheTimeout;
                this.scopedUnitOfWorkExecutorProvider = scopedUnitOfWorkExecutorProvider;
                this.clock = clock;
                highWatermarkId = GitRepositoryReferenceCacheHighWatermark.GenerateId(uri);
                LastObservedReferenceHash = Array.Empty<byte>();
            }

            /// <summary>
            /// Empty means nothing has been recorded yet or the watermark was reset, and
            /// HasExpiredOrMoved treats that as stale without reading the database.
            /// </summary>
            public byte[] LastObservedReferenceHash { get; private set; }

            public async Task<bool> HasExpiredOrMoved(CancellationToken cancellationToken)
            {
                if (LastObservedReferenceHash.Length == 0) return true;

                var highWatermark = await scopedUnitOfWorkExecutorProvider.GetExecutor().Execute(async (IDocumentStore<GitRepositoryReferenceCacheHighWatermark, string> documentStore, CancellationToken ctExecutor) =>
                    {
                        return await documentStore.GetOrNullAsync(highWatermarkId, ctExecutor);
                    }, cancellationToken, "HasExpiredOrMoved");

                if (highWatermark == null)
                {
                    return true;
                }

                // Example: with LastUpdated at 12:00:00, any check after 12:00:30 counts as
                // expired even if the hash matches.
                if (clock.GetUtcTime() > highWatermark.LastUpdated.AddSeconds(cacheTimeout)) return true;

                if (!highWatermark.IsMatch(LastObservedReferenceHash)) return true; // High Watermark has moved. We need to update

                return false;
            }

            /// <summary>
            /// Adds the row on first use, or updates it only with a newer fetch time. The whole
            /// read and write runs inside a retry that repeats when a concurrent writer causes a
            /// concurrency or unique-constraint error.
            /// </summary>
            public async Task<GitRepositoryReferenceCacheHighWatermark> Set(byte[] referenceHash, DateTimeOffset fetchedAt, CancellationToken cancellationToken)
            {
                return await CreateDbRetryPolicy($"Failed to set high watermark {highWatermarkId}. Retrying...")
                    .ExecuteAsync(async ctPolicy =>
                    {
                        var result = await scopedUnitOfWorkExecutorProvider.GetExecutor().Execute(async (IDocumentStore<GitRepositoryReferenceCacheHighWatermark, string> documentStore, CancellationToken ctExecutor) =>
                        {
                            var highWatermark = await documentStore.GetOrNullAsync(highWatermarkId, ctExecutor);

                            if (highWatermark == null)
                            {
                                highWatermark = new GitRepositoryReferenceCacheHighWatermark(uri, referenceHash, fetchedAt);
                                await documentStore.Add(highWatermark, ctExecutor);
                            }
                            else if (fetchedAt > highWatermark.LastUpdated) // Don't update with old data
                            {
                                highWatermark.UpdateFrom(referenceHash, fetchedAt);
                                await documentStore.Update(highWatermark, ctExecutor);
                            }

                            // Recorded even when the stored row was newer and left untouched. If
                            // that row holds a different hash, the next HasExpiredOrMoved sees a
                            // mismatch and refetches.
                            LastObservedReferenceHash = referenceHash;
                            
                            return highWatermark;
                            
                        }, ctPolicy, "Set");

                        return result;
                    }, cancellationToken);
            }

            /// <summary>
            /// Resets the High Watermark
            /// </summary>
            /// <remarks>
            /// Will throw exceptions on error.
            /// </remarks>
            public async Task Reset(CancellationToken cancellationToken)
            {
                await CreateDbRetryPolicy($"Failed to Reset high watermark {highWatermarkId}. Retrying...")
                    .ExecuteAsync(async ctPolicy =>
                    {
                        await scopedUnitOfWorkExecutorProvider.GetExecutor().Execute(async (IDocumentStore<GitRepositoryReferenceCacheHighWatermark, string> documentStore, CancellationToken ctExecutor) =>
                        {
                            var highWatermark = await documentStore.GetOrNullAsync(highWatermarkId, ctExecutor);

                            if (highWatermark != null)
                            {
                                await documentStore.Remove(highWatermark, ctExecutor);
                            }
                        }, ctPolicy, "Reset");

                    }, cancellationToken);

                // Reached only after the delete succeeds, and it makes the next References call
                // fetch whatever the database holds.
                LastObservedReferenceHash = Array.Empty<byte>();
            }


            /// <summary>
            /// Retries without limit when the exception is one of the two concurrency types,
            /// waiting a random 0 to 19 milliseconds between attempts so that competing writers
            /// spread out. Any other exception propagates at once.
            /// </summary>
            private static Polly.Retry.AsyncRetryPolicy CreateDbRetryPolicy(string logMessage)
            {
                // Catch both.
                // DbUpdateConcurrencyException - Thrown when using git persistence database uses EF core
                // UniqueConstraintViolationException - Thrown when using git persistence database uses dapper
                return Policy
                    .Handle<Exception>(e => e is DbUpdateConcurrencyException or UniqueConstraintViolationException)
                    .WaitAndRetryForeverAsync(
                        _ => TimeSpan.FromMilliseconds(Random.Shared.Next(0, 20)),
                        (_, _) =>
                        {
                            Log.Verbose(logMessage);
                        }
                    );
            }

        }
    }
}
