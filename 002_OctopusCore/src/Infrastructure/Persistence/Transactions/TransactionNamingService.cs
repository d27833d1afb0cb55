/*
 * Builds a transaction name once per instance and returns it on every later call. The action part
 * comes from the current MVC controller action as Controller.Action, otherwise from the execution
 * context name, otherwise it is Unknown. It is combined with the correlation id and the current
 * thread id in the pipe-separated TransactionName format, and braces are then stripped.
 */
using System;
using System.Threading;
using Autofac;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Controllers;
using Octopus.Core.Infrastructure.Correlation;
using Octopus.Core.Infrastructure.ExecutionContext;
using Octopus.Core.Persistence.Database;

namespace Octopus.Core.Infrastructure.Persistence.Transactions;

public class TransactionNamingService : ITransactionNamingService
{
    public const string FallbackActionName = "Unknown";

    private readonly TransactionNameSanitiser nameSanitiser;
    private readonly ILifetimeScope lifetimeScope;
    private readonly ICorrelationIdProvider correlationIdProvider;
    private readonly IExecutionContextProvider executionContextProvider;

    private readonly Lazy<string> transactionName;

    public TransactionNamingService(
        ILifetimeScope lifetimeScope,
        ICorrelationIdProvider correlationIdProvider,
        IExecutionContextProvider executionContextProvider)
    {
        this.lifetimeScope = lifetimeScope;
        this.correlationIdProvider = correlationIdProvider;
        this.executionContextProvider = executionContextProvider;

        nameSanitiser = new TransactionNameSanitiser();
        // Lazy defers derivation to the first GetName call, so the recorded thread id and
        // correlation id belong to that first caller, not to construction.
        transactionName = new Lazy<string>(DeriveTransactionName);
    }

    public string GetName() => transactionName.Value;

    private string DeriveTransactionName()
    {
        var actionName = TryGetActionNameFromMvc() ?? TryGetExecutionContextName() ?? FallbackActionName;
        var transactionName = new TransactionName(actionName, correlationIdProvider.CorrelationId, Thread.CurrentThread.ManagedThreadId);
        return nameSanitiser.Sanitise(transactionName.ToString());
    }

    private string? TryGetActionNameFromMvc()
    {
        // Resolving the accessor optionally means a scope without HTTP support yields null rather
        // than throwing. Each null-conditional step lets a missing context, endpoint or descriptor
        // fall through to the next name source.
        var descriptor = lifetimeScope.ResolveOptional<IHttpContextAccessor>()?.HttpContext?.GetEndpoint()?.Metadata
            .GetMetadata<ControllerActionDescriptor>();
        return descriptor is null ? null : descriptor.ControllerName + "." + descriptor.ActionName;
    }

    private string? TryGetExecutionContextName()
    {
        var context = executionContextProvider.Context;
        // An empty context name is treated like a missing one.
        return string.IsNullOrEmpty(context) ? null : context;
    }
}
