/*
 * A disposable write executor that is committed by calling Commit, or CommitAsync with
 * cancellation.
 */
using System;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.RelationalStorage
{
    public interface IRelationalTransaction : IWriteQueryExecutor, IDisposable
    {
        void Commit();
        Task CommitAsync(CancellationToken cancellationToken);
    }
}
