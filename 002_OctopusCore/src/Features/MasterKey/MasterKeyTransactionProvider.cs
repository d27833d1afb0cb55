/*
 * Opens two transactions on the relational store, one for reading and one for writing, each
 * labelled with the given name plus a suffix. Both use read-uncommitted isolation, so reads can
 * see rows the write transaction has saved but not committed. Disposing the provider disposes
 * both.
 */
using System.Data;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Features.MasterKey
{
    public class MasterKeyTransactionProvider : IMasterKeyTransactionProvider
    {
        public MasterKeyTransactionProvider(IRawRelationalStore store, string name)
        {
            ReadTransaction = store.BeginTransaction(name + " (read)", IsolationLevel.ReadUncommitted);
            WriteTransaction = store.BeginTransaction(name + " (write)", IsolationLevel.ReadUncommitted);
        }

        public IRawRelationalTransaction ReadTransaction { get; }

        public IRawRelationalTransaction WriteTransaction { get; }

        public void Dispose()
        {
            ReadTransaction.Dispose();
            WriteTransaction.Dispose();
        }
    }
}
