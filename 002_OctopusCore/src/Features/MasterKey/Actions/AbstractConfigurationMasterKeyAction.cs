/*
 * Base class for master key actions that work on one singleton configuration document of type T.
 * Reset and Rotate both run Handle, which loads the document by SingletonId through the read
 * transaction and lets the subclass decide through ShouldHandle. It then applies DoReset or
 * DoRotate and saves the document through the write transaction. Only a reset stores a Modified
 * event. Both hooks do nothing by default, so an action that overrides neither rewrites the
 * document unchanged.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Events;
using Octopus.Data.Model.Configuration;
using CalvaDor.Extensibility.MasterKey;
using Octopus.Core.RelationalStorage;
using Serilog;

namespace Octopus.Core.Features.MasterKey.Actions
{
    public abstract class AbstractConfigurationMasterKeyAction<T> : IMasterKeyAction
        where T : class, IConfigurationDocument
    {
        readonly IMasterKeyTransactionProvider transactionProvider;
        readonly IRawEventStore eventStore;
        readonly ILogger logger;

        protected AbstractConfigurationMasterKeyAction(IMasterKeyTransactionProvider transactionProvider,
                                                       IRawEventStore eventStore,
                                                       ILogger logger)
        {
            this.transactionProvider = transactionProvider;
            this.eventStore = eventStore;
            this.logger = logger;
        }

        protected abstract string SingletonId { get; }

        protected virtual bool ShouldHandle(T config) => true;

        protected virtual void DoReset(T config)
        {
            //The default implementation does nothing
        }

        protected virtual void DoRotate(T config)
        {
            //The default implementation does nothing
        }

        public virtual async Task<MasterKeyActionResult> Reset(CancellationToken cancellationToken)
        {
            return await Handle(false, cancellationToken);
        }

        public virtual async Task<MasterKeyActionResult> Rotate(CancellationToken cancellationToken)
        {
            return await Handle(true, cancellationToken);
        }

        async Task<MasterKeyActionResult> Handle(bool rotate, CancellationToken cancellationToken)
        {
            var type = typeof(T);
            logger.Information("Checking {Name}...", type.Name);

            // The same result is returned whether the document is missing, skipped or changed;
            // only a handled document is attached through WithDocument.
            var result = new MasterKeyActionResult(typeof(T), 1);
            var config = transactionProvider.ReadTransaction.Load<T>(SingletonId);

            if (config == null)
                return result;

            logger.Debug("Checking configuration {Name}", config.GetType().Name);

            if (!ShouldHandle(config))
                return result;

            if (rotate)
                DoRotate(config);
            else
                DoReset(config);

            // Update marks the whole entity as modified, so the save writes it back even if the
            // hook changed nothing.
            transactionProvider.WriteTransaction.DbContext.Set<T>().Update(config);

            await transactionProvider.WriteTransaction.DbContext.SaveChangesAsync(cancellationToken);

            // The event goes through the same write transaction, after the save, and only on a
            // reset.
            if (!rotate)
                await eventStore.StoreAsync(transactionProvider.WriteTransaction,
                    new EventBuilder(EventCategory.Modified, null!).Append("Scrubbed sensitive values")
                        .ForModel(config),
                    cancellationToken);

            return result.WithDocument(config);
        }
    }
}
