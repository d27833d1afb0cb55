// Stand-in for the NServiceBus 8+ members that the served NServiceBus 7.0.1 lacks: saga finders (ISagaFinder) and the storage session and context bag they are given.
using NServiceBus.Extensibility;
using NServiceBus.Persistence;

namespace NServiceBus.Sagas
{
    /// <summary>
    /// Finds the saga data of <typeparamref name="TSagaData"/> for a <typeparamref name="TMessage"/>.
    /// 7.0.1 finds the finder through its IFindSagas form and calls that form's FindBy, which hands
    /// the call to this one with the session and bag wrapped, and the token the pipeline put into
    /// the bag (none: 7.0.1 never cancels a message in flight).
    /// </summary>
    public interface ISagaFinder<TSagaData, TMessage> : IFindSagas<TSagaData>.Using<TMessage>
        where TSagaData : IContainSagaData
    {
        Task<TSagaData> FindBy(TMessage message, ISynchronizedStorageSession storageSession, IReadOnlyContextBag context, CancellationToken cancellationToken = default);

        Task<TSagaData> IFindSagas<TSagaData>.Using<TMessage>.FindBy(TMessage message, SynchronizedStorageSession storageSession, ReadOnlyContextBag context) =>
            FindBy(message,
                SynchronizedStorageSessionAdapter.Wrap(storageSession),
                ReadOnlyContextBagAdapter.Wrap(context),
                context.TryGet(out CancellationToken cancellationToken) ? cancellationToken : CancellationToken.None);
    }
}

namespace NServiceBus.Persistence
{
    /// <summary>The storage session of the message being handled (7.0.1's SynchronizedStorageSession).</summary>
    public interface ISynchronizedStorageSession : SynchronizedStorageSession
    {
    }

    sealed class SynchronizedStorageSessionAdapter(SynchronizedStorageSession inner) : ISynchronizedStorageSession
    {
        public SynchronizedStorageSession Inner { get; } = inner;

        public static ISynchronizedStorageSession Wrap(SynchronizedStorageSession session) =>
            session as ISynchronizedStorageSession ?? new SynchronizedStorageSessionAdapter(session);

        public static SynchronizedStorageSession Unwrap(SynchronizedStorageSession session) =>
            session is SynchronizedStorageSessionAdapter adapter ? adapter.Inner : session;
    }
}

namespace NServiceBus.Extensibility
{
    /// <summary>The read-only context of the message being handled (7.0.1's ReadOnlyContextBag).</summary>
    public interface IReadOnlyContextBag : ReadOnlyContextBag
    {
    }

    sealed class ReadOnlyContextBagAdapter(ReadOnlyContextBag inner) : IReadOnlyContextBag
    {
        public ReadOnlyContextBag Inner { get; } = inner;

        public static IReadOnlyContextBag Wrap(ReadOnlyContextBag context) =>
            context as IReadOnlyContextBag ?? new ReadOnlyContextBagAdapter(context);

        public static ReadOnlyContextBag Unwrap(ReadOnlyContextBag context) =>
            context is ReadOnlyContextBagAdapter adapter ? adapter.Inner : context;

        public T Get<T>() => Inner.Get<T>();

        public T Get<T>(string key) => Inner.Get<T>(key);

        public bool TryGet<T>(out T result) => Inner.TryGet(out result);

        public bool TryGet<T>(string key, out T result) => Inner.TryGet(key, out result);
    }
}

namespace NServiceBus
{
    using NServiceBus.Extensibility;
    using NServiceBus.Persistence;

    public static class SqlPersistenceStorageSessionCancellation
    {
        /// <summary>
        /// Loads the saga data of <typeparamref name="TSagaData"/> that <paramref name="whereClause"/>
        /// selects, through 7.0.1's SQL persistence (which takes no token: the call gives up before
        /// it starts when the token is already cancelled).
        /// </summary>
        public static Task<TSagaData> GetSagaData<TSagaData>(this ISynchronizedStorageSession session,
            IReadOnlyContextBag context,
            string whereClause,
            ParameterAppender appendParameters,
            CancellationToken cancellationToken)
            where TSagaData : class, IContainSagaData
        {
            cancellationToken.ThrowIfCancellationRequested();
            return SqlPersistenceStorageSessionExtensions.GetSagaData<TSagaData>(
                SynchronizedStorageSessionAdapter.Unwrap(session),
                ReadOnlyContextBagAdapter.Unwrap(context),
                whereClause,
                appendParameters);
        }
    }
}
