/*
 * Declares the unit-of-work contracts. A unit of work can be named, excluded from tracing,
 * completed or abandoned, and told about database transactions. Executors run an asynchronous
 * callback inside a named unit of work. They come in a system-scoped kind and a principal-scoped
 * kind, and each kind is obtained from its own provider; the principal-scoped one is built for a
 * given IOctopusPrincipalInternal. The system-scoped executor can take extra Autofac registrations
 * and returns another executor, so those calls can chain. Callers pass a callback whose typed
 * parameters come before a CancellationToken, plus a name that defaults to the calling member.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using JetBrains.Annotations;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence.Database;

namespace Octopus.Core.Infrastructure.UnitsOfWork
{
    /// <summary>
    /// State flags and lifecycle calls for a single unit of work; the Complete and Abandon calls
    /// are mirrored by the IsCompleted and IsAbandoned flags.
    /// </summary>
    public interface IUnitOfWork
    {
        bool IsCompleted { get; }
        bool IsAbandoned { get; }
        void SetName(string name);
        void DoNotTrace();
        Task Complete(CancellationToken cancellationToken);
        Task Abandon(CancellationToken cancellationToken);
        /// <summary>
        /// Handlers return a Task and take a CancellationToken, so subscribers can do asynchronous
        /// work when the unit completes.
        /// </summary>
        event Func<EventArgs, CancellationToken, Task> OnCompleted;

        /// <summary>
        /// These two notifications are a pair around a database transaction; only the second one
        /// receives the OctopusDbContext, so anything that needs the context must hook that call.
        /// </summary>
        void NotifyStartingDatabaseTransaction();
        void NotifyStartedDatabaseTransaction(OctopusDbContext dbContext);
    }

    public interface ISystemScopedUnitOfWorkExecutor : IUnitOfWorkExecutor
    {
        /// <summary>
        /// Takes Autofac registrations and returns an executor of the same interface, so several
        /// configuration steps can be chained before Execute is called.
        /// </summary>
        ISystemScopedUnitOfWorkExecutor WithAdditionalConfiguration(Action<ContainerBuilder> configuration);
    }

    public interface IUnitOfWorkExecutor
    {
        /// <summary>
        /// Each overload's type parameters list the values the callback receives before the
        /// CancellationToken. CallerMemberName fills name with the calling member, so pass it
        /// explicitly only when a different name is wanted.
        /// </summary>
        Task Execute<T>(Func<T, CancellationToken, Task> action, CancellationToken cancellationToken, [CallerMemberName] [NotNull] string name = "");
        Task Execute<T1, T2>(Func<T1, T2, CancellationToken, Task> action, CancellationToken cancellationToken, [CallerMemberName] [NotNull] string name = "");
        Task Execute<T1, T2, T3>(Func<T1, T2, T3, CancellationToken, Task> action, CancellationToken cancellationToken, [CallerMemberName] [NotNull] string name = "");
        Task Execute<T1, T2, T3, T4>(Func<T1, T2, T3, T4, CancellationToken, Task> action, CancellationToken cancellationToken, [CallerMemberName] [NotNull] string name = "");
        Task Execute<T1, T2, T3, T4, T5>(Func<T1, T2, T3, T4, T5, CancellationToken, Task> action, CancellationToken cancellationToken, [CallerMemberName] [NotNull] string name = "");
        Task Execute<T1, T2, T3, T4, T5, T6>(Func<T1, T2, T3, T4, T5, T6, CancellationToken, Task> action, CancellationToken cancellationToken, [CallerMemberName] [NotNull] string name = "");
        Task Execute<T1, T2, T3, T4, T5, T6, T7>(Func<T1, T2, T3, T4, T5, T6, T7, CancellationToken, Task> action, CancellationToken cancellationToken, [CallerMemberName] [NotNull] string name = "");
        /// <summary>
        /// The overloads that return a result go from zero typed inputs up to nine; the overloads
        /// above, which return no result, go from one to seven.
        /// </summary>
        Task<TResult> Execute<TResult>(Func<CancellationToken, Task<TResult>> action, CancellationToken cancellationToken, [CallerMemberName] [NotNull] string name = "");
        Task<TResult> Execute<T1, TResult>(Func<T1, CancellationToken, Task<TResult>> action, CancellationToken cancellationToken, [CallerMemberName] [NotNull] string name = "");
        Task<TResult> Execute<T1, T2, TResult>(Func<T1, T2, CancellationToken, Task<TResult>> action, CancellationToken cancellationToken, [CallerMemberName] [NotNull] string name = "");
        Task<TResult> Execute<T1, T2, T3, TResult>(Func<T1, T2, T3, CancellationToken, Task<TResult>> action, CancellationToken cancellationToken, [CallerMemberName] [NotNull] string name = "");
        Task<TResult> Execute<T1, T2, T3, T4, TResult>(Func<T1, T2, T3, T4, CancellationToken, Task<TResult>> action, CancellationToken cancellationToken, [CallerMemberName] [NotNull] string name = "");
        Task<TResult> Execute<T1, T2, T3, T4, T5, TResult>(Func<T1, T2, T3, T4, T5, CancellationToken, Task<TResult>> action, CancellationToken cancellationToken, [CallerMemberName] [NotNull] string name = "");
        Task<TResult> Execute<T1, T2, T3, T4, T5, T6, TResult>(Func<T1, T2, T3, T4, T5, T6, CancellationToken, Task<TResult>> action, CancellationToken cancellationToken, [CallerMemberName] [NotNull] string name = "");
        Task<TResult> Execute<T1, T2, T3, T4, T5, T6, T7, TResult>(Func<T1, T2, T3, T4, T5, T6, T7, CancellationToken, Task<TResult>> action, CancellationToken cancellationToken, [CallerMemberName] [NotNull] string name = "");
        Task<TResult> Execute<T1, T2, T3, T4, T5, T6, T7, T8, TResult>(Func<T1, T2, T3, T4, T5, T6, T7, T8, CancellationToken, Task<TResult>> action, CancellationToken cancellationToken, [CallerMemberName] [NotNull] string name = "");
        Task<TResult> Execute<T1, T2, T3, T4, T5, T6, T7, T8, T9, TResult>(Func<T1, T2, T3, T4, T5, T6, T7, T8, T9, CancellationToken, Task<TResult>> action, CancellationToken cancellationToken, [CallerMemberName] [NotNull] string name = "");

        /// <summary>
        /// Non-generic form for a type known only at run time: rawType says what is wanted, and the
        /// callback receives the value typed as object.
        /// </summary>
        Task Execute(Type rawType, Func<object, CancellationToken, Task> action, CancellationToken cancellationToken, [CallerMemberName] [NotNull] string name = "");
    }

    public interface ISystemScopedUnitOfWorkExecutorProvider
    {
        /// <summary>
        /// Takes no arguments, unlike the principal-scoped provider.
        /// </summary>
        ISystemScopedUnitOfWorkExecutor GetExecutor();
    }

    /// <summary>
    /// An executor whose scopes act as the principal it was made for.
    /// </summary>
    public interface IPrincipalScopedUnitOfWorkExecutor : IUnitOfWorkExecutor
    {
    }

    public interface IPrincipalScopedUnitOfWorkExecutorProvider
    {
        /// <summary>
        /// Builds an executor bound to the principal passed in.
        /// </summary>
        IPrincipalScopedUnitOfWorkExecutor GetExecutor(IOctopusPrincipalInternal octopusPrincipal);
    }
}
