/*
 * Reads account documents and turns them into AccountReadModel values through one shared mapper.
 * Each query runs inside the injected executor, which supplies the store and cancellation token
 * that each lambda asks for, and receives the calling method's name. Space accounts can be found
 * by id, or by id and then by name. Platform hub accounts are found by id only. Every lookup
 * returns null when nothing matches, and the mapper is called only on a found account.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.Model.Accounts;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Accounts.PlatformHub;
using Octopus.Core.Persistence;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Accounts
{
    public class DocumentStoreBasedAccountsReadModel : IAccountsReadModel
    {
        private readonly IUnitOfWorkExecutor unitOfWorkExecutor;

        public DocumentStoreBasedAccountsReadModel(IUnitOfWorkExecutor unitOfWorkExecutor)
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }

        /// <summary>
        /// Fetches one space account by its document id and maps it; a missing id gives null, not
        /// an exception.
        /// </summary>
        public async Task<AccountReadModel> GetSpaceAccountOrNullById(string accountId, CancellationToken cancellationToken)
        {
            return await unitOfWorkExecutor.Execute(
                async (IReadOnlyDocumentStore<SpaceAccount, string> store, CancellationToken ct) =>
                {
                    var account = await store.GetOrNullAsync(accountId, ct);
                    return account == null ? null : MapFromAccountToAccountReadModel.Map(account);
                },
                cancellationToken,
                nameof(GetSpaceAccountOrNullById)
            );
        }

        /// <summary>
        /// Tries the value as an id first and only then as a name, so an id match wins even if some
        /// other account has that same text as its name.
        /// </summary>
        public async Task<AccountReadModel> GetSpaceAccountOrNullByIdOrName(string accountIdOrName, CancellationToken cancellationToken)
        {
            return await unitOfWorkExecutor.Execute(
                async (IReadOnlyDocumentStore<SpaceAccount, string> store, CancellationToken ct) =>
                {
                    var account = await store.GetOrNullAsync(accountIdOrName, ct);
                    // The name query runs only when the id lookup gave null. For example, "Prod
                    // AWS" finds no document with that id, so the first space account named "Prod
                    // AWS" is taken; which one comes first among several with that name is not
                    // fixed here.
                    account ??= await store.Query()
                        .Where(a => a.Name == accountIdOrName)
                        .FirstOrDefaultAsync(ct);

                    return account == null ? null : MapFromAccountToAccountReadModel.Map(account);
                },
                cancellationToken,
                nameof(GetSpaceAccountOrNullByIdOrName)
            );
        }

        /// <summary>
        /// Same shape as the space lookup, but it reads platform hub account documents; there is no
        /// name fallback here.
        /// </summary>
        public async Task<AccountReadModel> GetPlatformAccountOrNullById(string accountId, CancellationToken cancellationToken)
        {
            return await unitOfWorkExecutor.Execute(
                async (IReadOnlyDocumentStore<PlatformHubAccount, string> store, CancellationToken ct) =>
                {
                    var account = await store.GetOrNullAsync(accountId, ct);
                    return account == null ? null : MapFromAccountToAccountReadModel.Map(account);
                },
                cancellationToken,
                nameof(GetPlatformAccountOrNullById)
            );
        }
    }
}
