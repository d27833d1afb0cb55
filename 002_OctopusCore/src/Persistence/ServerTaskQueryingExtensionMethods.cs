/*
 * Loads a server task with RowLock and UpdLock table hints, so the row stays locked against
 * modification until the surrounding transaction ends. Every loader follows the same order. It
 * gets the ServerTask access checker and fails early if every document-type permission result is
 * vetoed. It then queries without scoping and finally checks the loaded task itself.
 * LoadServerTaskWithLockAsync and GetWithLockAsync throw EntityNotFoundException when no row
 * matches. The GetOrNull overloads return null instead, and they skip the per-task check in that
 * case.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence.Database.Functions.Relational.Queryable;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using CalvaDor.MessageContracts.Diagnostics;

namespace Octopus.Core.Persistence
{
    public static class ServerTaskQueryingExtensionMethods
    {
        /// <summary>
        /// Loads a server task while holding an update lock preventing modification until the end of the transaction
        /// </summary>
        public static async Task<ServerTask> LoadServerTaskWithLockAsync(this IOctopusQueryExecutor queryExecutor, string id, CancellationToken cancellationToken)
        {
            var accessChecker = queryExecutor.GetAccessChecker<ServerTask>();
            AssertCanViewDocumentTypeInAnyPartition(accessChecker);

            // The type-level check above must run before this unscoped query, because the query
            // itself filters nothing by permission.
            var result = await queryExecutor.WithoutScoping("Permissions must be manually enforced to differentiate between missing and inaccessible records")
                .Query<ServerTask>()
                .WithTableHints(TableHint.RowLock, TableHint.UpdLock)
                .Where(t => t.Id == id)
                .FirstOrDefaultAsync(cancellationToken);

            if (result == null)
            {
                // This is reached only for a truly absent id, since the unscoped query would have
                // returned a row the caller cannot see; that row is rejected by the check below
                // instead.
                throw new EntityNotFoundException()
                    .WithEntityType<ServerTask>()
                    .WithData("Id", id);
            }

            AssertLoadedResultCanBeViewed(accessChecker, result);
            return result;
        }

        /// <summary>
        /// Loads a server task while holding an update lock preventing modification until the end of the transaction
        /// </summary>
        public static async Task<ServerTask> GetWithLockAsync(this IDocumentStore<ServerTask, string> documentStore, string id, CancellationToken cancellationToken)
        {
            // The access checker comes from the store's query executor, so the same permission
            // rules apply as in the query-executor overload.
            var accessChecker = (await documentStore.GetQueryExecutorAsync(cancellationToken)).GetAccessChecker<ServerTask>();
            AssertCanViewDocumentTypeInAnyPartition(accessChecker);

            var result = await documentStore.WithoutScoping("Permissions must be manually enforced to differentiate between missing and inaccessible records")
                .Query()
                .WithTableHints(TableHint.RowLock, TableHint.UpdLock)
                .Where(t => t.Id == id)
                .FirstOrDefaultAsync(cancellationToken);

            if (result == null)
            {
                throw new EntityNotFoundException()
                    .WithEntityType<ServerTask>()
                    .WithData("Id", id);
            }

            AssertLoadedResultCanBeViewed(accessChecker, result);
            return result;
        }

        /// <summary>
        /// Loads a server task while holding an update lock preventing modification until the end of the transaction
        /// </summary>
        public static async Task<ServerTask?> GetOrNullWithLockAsync(this IDocumentStore<ServerTask, string> documentStore, string id, CancellationToken cancellationToken)
        {
            var accessChecker = (await documentStore.GetQueryExecutorAsync(cancellationToken)).GetAccessChecker<ServerTask>();
            AssertCanViewDocumentTypeInAnyPartition(accessChecker);

            var result = await documentStore.WithoutScoping("Permissions must be manually enforced to differentiate between missing and inaccessible records")
                .Query()
                .WithTableHints(TableHint.RowLock, TableHint.UpdLock)
                .Where(t => t.Id == id)
                .FirstOrDefaultAsync(cancellationToken);

            if (result != null)
            {
                AssertLoadedResultCanBeViewed(accessChecker, result);
            }

            return result;
        }

        /// <summary>
        /// Loads a server task while holding an update lock preventing modification until the end of the transaction
        /// </summary>
        public static async Task<ServerTask?> GetOrNullWithLockAsync(this IDocumentStore<ServerTask, string> documentStore, CorrelationId correlationId, CancellationToken cancellationToken)
        {
            var accessChecker = (await documentStore.GetQueryExecutorAsync(cancellationToken)).GetAccessChecker<ServerTask>();
            AssertCanViewDocumentTypeInAnyPartition(accessChecker);

            // Matches on CorrelationId rather than Id; if several tasks share one,
            // FirstOrDefaultAsync locks and returns only the first.
            var result = await documentStore.WithoutScoping("Permissions must be manually enforced to differentiate between missing and inaccessible records")
                .Query()
                .WithTableHints(TableHint.RowLock, TableHint.UpdLock)
                .Where(t => t.CorrelationId == correlationId)
                .FirstOrDefaultAsync(cancellationToken);

            if (result != null)
            {
                AssertLoadedResultCanBeViewed(accessChecker, result);
            }

            return result;
        }

        static void AssertLoadedResultCanBeViewed(IAccessChecker<ServerTask> accessChecker, ServerTask serverTask)
        {
            accessChecker.AssertCanView(serverTask);
        }

        static void AssertCanViewDocumentTypeInAnyPartition(IAccessChecker<ServerTask> accessChecker)
        {
            var hasPermissions = accessChecker.CanViewDocumentType().ToArray();
            // The load is stopped only when every result is vetoed; a single non-vetoed result
            // lets it continue. The exception carries the first vetoed result.
            if (hasPermissions.All(r => r.Result.IsVetoed)) throw new UserDoesNotHaveAccessException(hasPermissions.Select(r => r.Result).First());
        }
    }
}
