/*
 * Declares asynchronous account lookups with cancellation: space accounts by id or by a value that
 * is either an id or a name, and platform accounts by id; each result may be null.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CalvaDor.ExecutionsV2.Model.Accounts;

public interface IAccountsReadModel
{
    Task<AccountReadModel?> GetSpaceAccountOrNullById(string accountId, CancellationToken cancellationToken);
    Task<AccountReadModel?> GetSpaceAccountOrNullByIdOrName(string accountIdOrName, CancellationToken cancellationToken);
    Task<AccountReadModel?> GetPlatformAccountOrNullById(string accountId, CancellationToken cancellationToken);
}
