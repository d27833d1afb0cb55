/*
 * Gives extension code load and save access to extension configuration documents inside the master
 * key transactions. Reads go through the provider's read transaction and writes through its write
 * transaction. Update calls SaveChangesAsync at once rather than batching changes.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using CalvaDor.Extensibility.MasterKey;

namespace Octopus.Core.Features.MasterKey
{
    public class ExtensibilityMasterKeyActionExtensionConfigurationDocumentStore: IMasterKeyActionExtensionConfigurationDocumentStore
    {
        readonly IMasterKeyTransactionProvider transactionProvider;
        public ExtensibilityMasterKeyActionExtensionConfigurationDocumentStore(IMasterKeyTransactionProvider transactionProvider)
        {
            this.transactionProvider = transactionProvider;
        }


        public async Task<T?> GetOrNull<T>(string id, CancellationToken cancellationToken) where T : ExtensionConfigurationDocument
            => await ((Core.RelationalStorage.IReadQueryExecutor)transactionProvider.ReadTransaction).LoadAsync<T>(id, cancellationToken);

        public async Task Update<T>(T obj, CancellationToken cancellationToken) where T : ExtensionConfigurationDocument
        {
            transactionProvider.WriteTransaction.DbContext.Set<T>().Update(obj);
            await transactionProvider.WriteTransaction.DbContext.SaveChangesAsync(cancellationToken);
        }
    }
}
