/*
 * Runs a caller's asynchronous delegate inside a fresh Autofac lifetime scope and inside the
 * IUnitOfWork resolved from that scope. The delegate's arguments are resolved from the same scope.
 * Every overload follows one order: check the token, build the scope through the injected
 * provider, resolve IUnitOfWork, and hand Do a closure that resolves each argument type in order
 * and invokes the action. The scope is then disposed asynchronously once Do's task finishes.
 * Overloads differ only in how many services they resolve (one by runtime Type, or up to nine by
 * generic parameter) and in whether the action's result is handed back.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Autofac;

namespace Octopus.Core.Infrastructure.UnitsOfWork;

/// <summary>
/// The provider is the only state; every Execute call builds and owns its own scope, so no scope
/// outlives the call that created it.
/// </summary>
internal class UnitOfWorkExecutor(ILifetimeScopeProvider lifetimeScopeProvider) : IUnitOfWorkExecutor
{
    /// <summary>
    /// What kind of scope comes back depends on the ILifetimeScopeProvider implementation injected
    /// here; this class only builds it and later disposes it.
    /// </summary>
    private Autofac.ILifetimeScope BeginLifetimeScope() => lifetimeScopeProvider.Build();

    /// <summary>
    /// Resolves rawType by runtime Type, so the action receives it as object and must cast it.
    /// Example: Execute(typeof(Foo), (o, ct) =&gt; ((Foo)o).RunAsync(ct), token) resolves Foo in
    /// the new scope and runs RunAsync inside Do. name defaults to the calling member's name
    /// through CallerMemberName and is only forwarded to Do.
    /// </summary>
    public async Task Execute(Type rawType,
        Func<object, CancellationToken, Task> action,
        CancellationToken cancellationToken,
        [CallerMemberName] string name = "")
    {
        // Checked before any scope exists, so an already cancelled token throws
        // OperationCanceledException without building a scope or resolving anything.
        cancellationToken.ThrowIfCancellationRequested();
        // await using calls DisposeAsync when the method leaves, after Do's task has completed or
        // thrown, so services resolved inside the closure stay alive for the whole action.
        await using var scope = BeginLifetimeScope();
        // The unit of work comes from the new scope, and the work is passed as a closure so Do
        // decides when resolution and invocation run; the token and name are passed through
        // unchanged.
        await scope.Resolve<IUnitOfWork>().Do(async () =>
            {
                // Resolution happens inside the closure, so an unregistered type makes Resolve
                // throw within the delegate Do invoked, and the action never runs.
                var instance = scope.Resolve(rawType);
                // Awaited so the closure's task, and therefore Do, does not complete before the
                // action does; the action gets the same token Execute received.
                await action.Invoke(instance, cancellationToken);
            }, cancellationToken, name);
    }

    /// <summary>
    /// Typed form of the rawType overload. For example Execute&lt;IRepo&gt;((repo, ct) =&gt;
    /// repo.SaveAsync(ct), token) resolves IRepo once, inside Do, and passes it without a cast.
    /// </summary>
    public async Task Execute<T>(Func<T, CancellationToken, Task> action, CancellationToken cancellationToken, [CallerMemberName] string name = "")
    {
        cancellationToken.ThrowIfCancellationRequested();
        await using var scope = BeginLifetimeScope();
        await scope.Resolve<IUnitOfWork>().Do(async () =>
            {
                var instance = scope.Resolve<T>();
                await action.Invoke(instance, cancellationToken);
            }, cancellationToken, name);
    }

    /// <summary>
    /// From here up to nine services, each overload resolves T1..Tn in declaration order from the
    /// one scope and passes them positionally, with the token last; only the number of Resolve
    /// calls changes.
    /// </summary>
    public async Task Execute<T1, T2>(Func<T1, T2, CancellationToken, Task> action, CancellationToken cancellationToken, [CallerMemberName] string name = "")
    {
        cancellationToken.ThrowIfCancellationRequested();
        await using var scope = BeginLifetimeScope();
        await scope.Resolve<IUnitOfWork>().Do(async () =>
            {
                // T1 is resolved before T2; if T2 throws after T1 succeeded, the action is not
                // invoked and the exception surfaces from the closure Do is running.
                var parameter0 = scope.Resolve<T1>();
                var parameter1 = scope.Resolve<T2>();
                await action.Invoke(parameter0, parameter1, cancellationToken);
            }, cancellationToken, name);
    }

    /// <summary>
    /// Three services, same order rule: T1, T2, T3 resolved in turn, then the action receives them
    /// plus the token.
    /// </summary>
    public async Task Execute<T1, T2, T3>(Func<T1, T2, T3, CancellationToken, Task> action, CancellationToken cancellationToken, [CallerMemberName] string name = "")
    {
        cancellationToken.ThrowIfCancellationRequested();
        await using var scope = BeginLifetimeScope();
        await scope.Resolve<IUnitOfWork>().Do(async () =>
            {
                var parameter0 = scope.Resolve<T1>();
                var parameter1 = scope.Resolve<T2>();
                var parameter2 = scope.Resolve<T3>();
                await action.Invoke(parameter0, parameter1, parameter2, cancellationToken);
            }, cancellationToken, name);
    }

    /// <summary>
    /// Four services; the action's fifth argument is the token passed to Execute.
    /// </summary>
    public async Task Execute<T1, T2, T3, T4>(Func<T1, T2, T3, T4, CancellationToken, Task> action, CancellationToken cancellationToken, [CallerMemberName] string name = "")
    {
        cancellationToken.ThrowIfCancellationRequested();
        await using var scope = BeginLifetimeScope();
        await scope.Resolve<IUnitOfWork>().Do(async () =>
            {
                var parameter0 = scope.Resolve<T1>();
                var parameter1 = scope.Resolve<T2>();
                var parameter2 = scope.Resolve<T3>();
                var parameter3 = scope.Resolve<T4>();
                await action.Invoke(parameter0, parameter1, parameter2, parameter3, cancellationToken);
            }, cancellationToken, name);
    }

    /// <summary>
    /// Five services resolved in declaration order, then a single awaited invocation.
    /// </summary>
    public async Task Execute<T1, T2, T3, T4, T5>(Func<T1, T2, T3, T4, T5, CancellationToken, Task> action, CancellationToken cancellationToken, [CallerMemberName] string name = "")
    {
        cancellationToken.ThrowIfCancellationRequested();
        await using var scope = BeginLifetimeScope();
        await scope.Resolve<IUnitOfWork>().Do(async () =>
            {
                var parameter0 = scope.Resolve<T1>();
                var parameter1 = scope.Resolve<T2>();
                var parameter2 = scope.Resolve<T3>();
                var parameter3 = scope.Resolve<T4>();
                var parameter4 = scope.Resolve<T5>();
                await action.Invoke(parameter0, parameter1, parameter2, parameter3, parameter4, cancellationToken);
            }, cancellationToken, name);
    }

    /// <summary>
    /// Six services; all come from the same scope that supplied the IUnitOfWork.
    /// </summary>
    public async Task Execute<T1, T2, T3, T4, T5, T6>(Func<T1, T2, T3, T4, T5, T6, CancellationToken, Task> action, CancellationToken cancellationToken, [CallerMemberName] string name = "")
    {
        cancellationToken.ThrowIfCancellationRequested();
        await using var scope = BeginLifetimeScope();
        await scope.Resolve<IUnitOfWork>().Do(async () =>
            {
                var parameter0 = scope.Resolve<T1>();
                var parameter1 = scope.Resolve<T2>();
                var parameter2 = scope.Resolve<T3>();
                var parameter3 = scope.Resolve<T4>();
                var parameter4 = scope.Resolve<T5>();
                var parameter5 = scope.Resolve<T6>();
                await action.Invoke(parameter0, parameter1, parameter2, parameter3, parameter4, parameter5, cancellationToken);
            }, cancellationToken, name);
    }

    /// <summary>
    /// Seven services; like the smaller overloads, name still comes from CallerMemberName.
    /// </summary>
    public async Task Execute<T1, T2, T3, T4, T5, T6, T7>(Func<T1, T2, T3, T4, T5, T6, T7, CancellationToken, Task> action, CancellationToken cancellationToken, [CallerMemberName] string name = "")
    {
        cancellationToken.ThrowIfCancellationRequested();
        await using var scope = BeginLifetimeScope();
        await scope.Resolve<IUnitOfWork>().Do(async () =>
            {
                var parameter0 = scope.Resolve<T1>();
                var parameter1 = scope.Resolve<T2>();
                var parameter2 = scope.Resolve<T3>();
                var parameter3 = scope.Resolve<T4>();
                var parameter4 = scope.Resolve<T5>();
                var parameter5 = scope.Resolve<T6>();
                var parameter6 = scope.Resolve<T7>();
                await action.Invoke(parameter0, parameter1, parameter2, parameter3, parameter4, parameter5, parameter6, cancellationToken);
            }, cancellationToken, name);
    }

    /// <summary>
    /// Unlike the overloads above, name here carries no CallerMemberName attribute, so it reaches
    /// Do as an empty string unless the caller passes one explicitly.
    /// </summary>
    public async Task Execute<T1, T2, T3, T4, T5, T6, T7, T8>(Func<T1, T2, T3, T4, T5, T6, T7, T8, CancellationToken, Task> action, CancellationToken cancellationToken, string name = "")
    {
        cancellationToken.ThrowIfCancellationRequested();
        await using var scope = BeginLifetimeScope();
        await scope.Resolve<IUnitOfWork>().Do(async () =>
            {
                var parameter0 = scope.Resolve<T1>();
                var parameter1 = scope.Resolve<T2>();
                var parameter2 = scope.Resolve<T3>();
                var parameter3 = scope.Resolve<T4>();
                var parameter4 = scope.Resolve<T5>();
                var parameter5 = scope.Resolve<T6>();
                var parameter6 = scope.Resolve<T7>();
                var parameter7 = scope.Resolve<T8>();
                await action.Invoke(parameter0, parameter1, parameter2, parameter3, parameter4, parameter5, parameter6, parameter7, cancellationToken);
            }, cancellationToken, name);
    }

    /// <summary>
    /// Also without CallerMemberName on name, so an omitted name reaches Do empty; the nine
    /// services are resolved T1 through T9 in order.
    /// </summary>
    public async Task Execute<T1, T2, T3, T4, T5, T6, T7, T8, T9>(Func<T1, T2, T3, T4, T5, T6, T7, T8, T9, CancellationToken, Task> action, CancellationToken cancellationToken, string name = "")
    {
        cancellationToken.ThrowIfCancellationRequested();
        await using var scope = BeginLifetimeScope();
        await scope.Resolve<IUnitOfWork>().Do(async () =>
            {
                var parameter0 = scope.Resolve<T1>();
                var parameter1 = scope.Resolve<T2>();
                var parameter2 = scope.Resolve<T3>();
                var parameter3 = scope.Resolve<T4>();
                var parameter4 = scope.Resolve<T5>();
                var parameter5 = scope.Resolve<T6>();
                var parameter6 = scope.Resolve<T7>();
                var parameter7 = scope.Resolve<T8>();
                var parameter8 = scope.Resolve<T9>();
                await action.Invoke(parameter0, parameter1, parameter2, parameter3, parameter4, parameter5, parameter6, parameter7, parameter8, cancellationToken);
            }, cancellationToken, name);
    }

    /// <summary>
    /// Result-returning overloads start here. This one resolves no services beyond IUnitOfWork, so
    /// the action only gets the token. The value Do yields is awaited first, then the scope is
    /// disposed, and only then does the returned task complete. A result that is itself a service
    /// from the scope therefore reaches the caller after that scope has been disposed.
    /// </summary>
    public async Task<TResult> Execute<TResult>(Func<CancellationToken, Task<TResult>> action, CancellationToken cancellationToken, [CallerMemberName] string name = "")
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Keeping the scope in its own variable lets the closure use it while the discarded await
        // using variable below ties its disposal to this method's exit.
        var scope = BeginLifetimeScope();
        await using var _ = scope;
        // return await rather than returning Do's task directly keeps the scope alive until Do has
        // produced its result; returning the task unawaited would dispose the scope while Do is
        // still running.
        return await scope.Resolve<IUnitOfWork>().Do(async () =>
        {
            // The result travels back through Do, which hands the same TResult to this method.
            var result = await action.Invoke(cancellationToken);
            return result;
        }, cancellationToken, name);
    }

    /// <summary>
    /// Single-service version with a result: T1 is resolved inside Do and the action's TResult is
    /// returned to the caller.
    /// </summary>
    public async Task<TResult> Execute<T1, TResult>(Func<T1, CancellationToken, Task<TResult>> action, CancellationToken cancellationToken, [CallerMemberName] string name = "")
    {
        cancellationToken.ThrowIfCancellationRequested();
        var scope = BeginLifetimeScope();
        await using var _ = scope;
        return await scope.Resolve<IUnitOfWork>().Do(async () =>
        {
            // Resolved lazily inside the closure, as in the void overloads, so resolution failures
            // happen within Do, not before it.
            var parameter0 = scope.Resolve<T1>();
            var result = await action.Invoke(parameter0, cancellationToken);
            return result;
        }, cancellationToken, name);
    }

    /// <summary>
    /// Two services plus a result; T1 is resolved before T2.
    /// </summary>
    public async Task<TResult> Execute<T1, T2, TResult>(Func<T1, T2, CancellationToken, Task<TResult>> action, CancellationToken cancellationToken, [CallerMemberName] string name = "")
    {
        cancellationToken.ThrowIfCancellationRequested();
        var scope = BeginLifetimeScope();
        await using var _ = scope;
        return await scope.Resolve<IUnitOfWork>().Do(async () =>
        {
            var parameter0 = scope.Resolve<T1>();
            var parameter1 = scope.Resolve<T2>();
            var result = await action.Invoke(parameter0, parameter1, cancellationToken);
            return result;
        }, cancellationToken, name);
    }

    /// <summary>
    /// Three services plus a result, resolved in declaration order.
    /// </summary>
    public async Task<TResult> Execute<T1, T2, T3, TResult>(Func<T1, T2, T3, CancellationToken, Task<TResult>> action, CancellationToken cancellationToken, [CallerMemberName] string name = "")
    {
        cancellationToken.ThrowIfCancellationRequested();
        var scope = BeginLifetimeScope();
        await using var _ = scope;
        return await scope.Resolve<IUnitOfWork>().Do(async () =>
        {
            var parameter0 = scope.Resolve<T1>();
            var parameter1 = scope.Resolve<T2>();
            var parameter2 = scope.Resolve<T3>();
            var result = await action.Invoke(parameter0, parameter1, parameter2, cancellationToken);
            return result;
        }, cancellationToken, name);
    }

    /// <summary>
    /// Four services plus a result; the action gets the token as its fifth argument.
    /// </summary>
    public async Task<TResult> Execute<T1, T2, T3, T4, TResult>(Func<T1, T2, T3, T4, CancellationToken, Task<TResult>> action, CancellationToken cancellationToken, [CallerMemberName] string name = "")
    {
        cancellationToken.ThrowIfCancellationRequested();
        var scope = BeginLifetimeScope();
        await using var _ = scope;
        return await scope.Resolve<IUnitOfWork>().Do(async () =>
        {
            var parameter0 = scope.Resolve<T1>();
            var parameter1 = scope.Resolve<T2>();
            var parameter2 = scope.Resolve<T3>();
            var parameter3 = scope.Resolve<T4>();
            var result = await action.Invoke(parameter0, parameter1, parameter2, parameter3, cancellationToken);
            return result;
        }, cancellationToken, name);
    }

    /// <summary>
    /// Five services plus a result; same scope and disposal order as the other result overloads.
    /// </summary>
    public async Task<TResult> Execute<T1, T2, T3, T4, T5, TResult>(Func<T1, T2, T3, T4, T5, CancellationToken, Task<TResult>> action, CancellationToken cancellationToken, [CallerMemberName] string name = "")
    {
        cancellationToken.ThrowIfCancellationRequested();
        var scope = BeginLifetimeScope();
        await using var _ = scope;
        return await scope.Resolve<IUnitOfWork>().Do(async () =>
        {
            var parameter0 = scope.Resolve<T1>();
            var parameter1 = scope.Resolve<T2>();
            var parameter2 = scope.Resolve<T3>();
            var parameter3 = scope.Resolve<T4>();
            var parameter4 = scope.Resolve<T5>();
            var result = await action.Invoke(parameter0, parameter1, parameter2, parameter3, parameter4, cancellationToken);
            return result;
        }, cancellationToken, name);
    }

    /// <summary>
    /// Six services plus a result.
    /// </summary>
    public async Task<TResult> Execute<T1, T2, T3, T4, T5, T6, TResult>(Func<T1, T2, T3, T4, T5, T6, CancellationToken, Task<TResult>> action, CancellationToken cancellationToken, [CallerMemberName] string name = "")
    {
        cancellationToken.ThrowIfCancellationRequested();
        var scope = BeginLifetimeScope();
        await using var _ = scope;
        return await scope.Resolve<IUnitOfWork>().Do(async () =>
        {
            var parameter0 = scope.Resolve<T1>();
            var parameter1 = scope.Resolve<T2>();
            var parameter2 = scope.Resolve<T3>();
            var parameter3 = scope.Resolve<T4>();
            var parameter4 = scope.Resolve<T5>();
            var parameter5 = scope.Resolve<T6>();
            var result = await action.Invoke(parameter0, parameter1, parameter2, parameter3, parameter4, parameter5, cancellationToken);
            return result;
        }, cancellationToken, name);
    }

    /// <summary>
    /// Seven services plus a result.
    /// </summary>
    public async Task<TResult> Execute<T1, T2, T3, T4, T5, T6, T7, TResult>(Func<T1, T2, T3, T4, T5, T6, T7, CancellationToken, Task<TResult>> action, CancellationToken cancellationToken, [CallerMemberName] string name = "")
    {
        cancellationToken.ThrowIfCancellationRequested();
        var scope = BeginLifetimeScope();
        await using var _ = scope;
        return await scope.Resolve<IUnitOfWork>().Do(async () =>
        {
            var parameter0 = scope.Resolve<T1>();
            var parameter1 = scope.Resolve<T2>();
            var parameter2 = scope.Resolve<T3>();
            var parameter3 = scope.Resolve<T4>();
            var parameter4 = scope.Resolve<T5>();
            var parameter5 = scope.Resolve<T6>();
            var parameter6 = scope.Resolve<T7>();
            var result = await action.Invoke(parameter0, parameter1, parameter2, parameter3, parameter4, parameter5, parameter6, cancellationToken);
            return result;
        }, cancellationToken, name);
    }

    /// <summary>
    /// Eight services plus a result; unlike the void eight-service overload, name here keeps
    /// CallerMemberName.
    /// </summary>
    public async Task<TResult> Execute<T1, T2, T3, T4, T5, T6, T7, T8, TResult>(Func<T1, T2, T3, T4, T5, T6, T7, T8, CancellationToken, Task<TResult>> action, CancellationToken cancellationToken, [CallerMemberName] string name = "")
    {
        cancellationToken.ThrowIfCancellationRequested();
        var scope = BeginLifetimeScope();
        await using var _ = scope;
        return await scope.Resolve<IUnitOfWork>().Do(async () =>
        {
            var parameter0 = scope.Resolve<T1>();
            var parameter1 = scope.Resolve<T2>();
            var parameter2 = scope.Resolve<T3>();
            var parameter3 = scope.Resolve<T4>();
            var parameter4 = scope.Resolve<T5>();
            var parameter5 = scope.Resolve<T6>();
            var parameter6 = scope.Resolve<T7>();
            var parameter7 = scope.Resolve<T8>();
            var result = await action.Invoke(parameter0, parameter1, parameter2, parameter3, parameter4, parameter5, parameter6, parameter7, cancellationToken);
            return result;
        }, cancellationToken, name);
    }

    /// <summary>
    /// Nine services plus a result, the largest arity offered; an action needing more services has
    /// no overload here.
    /// </summary>
    public async Task<TResult> Execute<T1, T2, T3, T4, T5, T6, T7, T8, T9, TResult>(Func<T1, T2, T3, T4, T5, T6, T7, T8, T9, CancellationToken, Task<TResult>> action, CancellationToken cancellationToken, [CallerMemberName] string name = "")
    {
        // Same early exit as every overload: a cancelled token throws before the scope is built.
        cancellationToken.ThrowIfCancellationRequested();
        var scope = BeginLifetimeScope();
        await using var _ = scope;
        // As with the other result overloads, disposal waits until this awaited result is
        // available.
        return await scope.Resolve<IUnitOfWork>().Do(async () =>
        {
            var parameter0 = scope.Resolve<T1>();
            var parameter1 = scope.Resolve<T2>();
            var parameter2 = scope.Resolve<T3>();
            var parameter3 = scope.Resolve<T4>();
            var parameter4 = scope.Resolve<T5>();
            var parameter5 = scope.Resolve<T6>();
            var parameter6 = scope.Resolve<T7>();
            var parameter7 = scope.Resolve<T8>();
            var parameter8 = scope.Resolve<T9>();
            // All nine services are passed positionally in T1..T9 order, followed by the token.
            var result = await action.Invoke(parameter0, parameter1, parameter2, parameter3, parameter4, parameter5, parameter6, parameter7, parameter8, cancellationToken);
            return result;
        }, cancellationToken, name);
    }
}
