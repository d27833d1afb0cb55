/*
 * Lazily creates and caches one OctopusDbContext per provider, with a read-committed transaction
 * already open on it. Get and GetAsync both go through a double-checked creation path guarded by a
 * single SemaphoreSlim, so concurrent first callers receive the same context and the unit of work
 * is notified only once that a transaction is starting and has started. The unit of work itself is
 * resolved through a delegate only at that moment. Disposal uses the same lock and does nothing if
 * no context was ever created.
 */
using System;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Microsoft.EntityFrameworkCore;
using Octopus.Core.Infrastructure.Persistence;
using Octopus.Core.Infrastructure.UnitsOfWork;

namespace Octopus.Core.Persistence.Database
{
    public class OctopusDbContextProvider : IOctopusDbContextProvider, IDisposable, IAsyncDisposable, ICachedOctopusDbContextProvider
    {
        /// <summary>
        /// A delegate rather than a direct dependency, so the unit of work is looked up only when
        /// the first context is actually built.
        /// </summary>
        readonly Func<IUnitOfWork> resolveUnitOfWork;
        readonly IDbContextFactory<OctopusDbContext> dbContextFactory;
        /// <summary>
        /// One permit: only one caller at a time may run the creation path or the locked path of
        /// disposal.
        /// </summary>
        readonly SemaphoreSlim creatorLock = new SemaphoreSlim(1, 1);
        readonly ITransactionNamingService transactionNamingService;

        public OctopusDbContextProvider(
            Func<IUnitOfWork> resolveUnitOfWork,
            IDbContextFactory<OctopusDbContext> dbContextFactory, 
            ITransactionNamingService transactionNamingService)
        {
            this.resolveUnitOfWork = resolveUnitOfWork;
            this.dbContextFactory = dbContextFactory;
            this.transactionNamingService = transactionNamingService;
        }

        /// <summary>
        /// Null until the first Get or GetAsync creates a context; after that, every call returns
        /// this same instance.
        /// </summary>
        public OctopusDbContext CachedDbContext { get; private set; }

        public OctopusDbContext Get()
        {
            CachedDbContext = GetOrCreate();
            return CachedDbContext;
        }

        public async ValueTask<OctopusDbContext> GetAsync(CancellationToken cancellationToken)
        {
            CachedDbContext = await GetOrCreateAsync(cancellationToken);
            return CachedDbContext;
        }

        [MemberNotNull(nameof(CachedDbContext))]
        OctopusDbContext GetOrCreate()
        {
            // Fast path that skips the lock once a context exists.
            if (CachedDbContext != null)
                return CachedDbContext;

            creatorLock.Wait();
            
            try
            {
                // Checked again under the lock: if two threads both saw null above, the second one
                // to enter finds the first one's context here and returns it, instead of opening a
                // second transaction.
                if (CachedDbContext != null)
                    return CachedDbContext;

                var unitOfWork = resolveUnitOfWork();
                // The notifications bracket the transaction start. Starting is sent before the
                // name is taken and the context is built. Started is sent only after
                // BeginTransaction returns, and it receives the context.
                unitOfWork.NotifyStartingDatabaseTransaction();
                var transactionName = transactionNamingService.GetName();
                CachedDbContext = dbContextFactory.CreateDbContext();
                CachedDbContext.SetName(transactionName);
                
                CachedDbContext.Database.BeginTransaction(IsolationLevel.ReadCommitted);
                
                unitOfWork.NotifyStartedDatabaseTransaction(CachedDbContext);
                return CachedDbContext;
            }
            finally
            {
                creatorLock.Release();
            }
        }
        
        async Task<OctopusDbContext> GetOrCreateAsync(CancellationToken cancellationToken)
        {
            if (CachedDbContext != null)
                return CachedDbContext;

            // If cancellation fires while waiting, WaitAsync throws before the try block is
            // entered, so the finally never releases a permit that was not taken.
            await creatorLock.WaitAsync(cancellationToken);
            
            try
            {
                if (CachedDbContext != null)
                    return CachedDbContext;

                var unitOfWork = resolveUnitOfWork();
                unitOfWork.NotifyStartingDatabaseTransaction();
                
                var transactionName = transactionNamingService.GetName();
                
                CachedDbContext = await dbContextFactory.CreateDbContextAsync(cancellationToken);
                CachedDbContext.SetName(transactionName);
                
                await CachedDbContext.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted, cancellationToken);
                
                unitOfWork.NotifyStartedDatabaseTransaction(CachedDbContext);
                
                return CachedDbContext;
            }
            finally
            {
                creatorLock.Release();
            }
        }

        public void Dispose()
        {
            // Fast path: a context already exists, so it is disposed without taking the semaphore.
            if (CachedDbContext != null)
            {
                CachedDbContext.Dispose();
                return;
            }
            
            try
            {
                creatorLock.Wait();
                // Checked again under the lock in case a concurrent creation finished between the
                // first check and acquiring the semaphore.
                if (CachedDbContext == null)
                    return;
                CachedDbContext.Dispose();
            }
            finally
            {
                creatorLock.Release();
            }
        }

        public async ValueTask DisposeAsync()
        {
            // Same order as Dispose, using an asynchronous wait and asynchronous disposal.
            if (CachedDbContext != null)
            {
                await CachedDbContext.DisposeAsync();
                return;
            }
            
            try
            {
                await creatorLock.WaitAsync();
                if (CachedDbContext == null)
                    return;
                await CachedDbContext.DisposeAsync();
            }
            finally
            {
                creatorLock.Release();
            }
        }
    }
}
