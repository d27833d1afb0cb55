/*
 * Turns exceptions into a storable, comparable error record. Create walks an exception: an
 * AggregateException becomes an AggregateKnownExecutionError with one child per inner exception,
 * while any other exception recurses through InnerException to build a chain of InnerError links.
 * Each node stores the message, stack trace, type name, full ToString text and a category from
 * GetExecutionExceptionType. Other factories build records without a thrown exception, and the
 * TryCatch helpers return a thrown exception as a record instead of letting it propagate.
 * InnerError can be filled lazily through an Entity Framework ILazyLoader, and equality and deep
 * cloning both walk the whole InnerError chain.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Newtonsoft.Json;
using Octopus.Common.MessageContracts.ServiceBus;
using Octopus.Core.ExecutionsV2.Executions;
using Octopus.Data.Model.Cloning;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Manual;
using CalvaDor.Orchestration.Targets.Tasks;
using Octopus.Shared;
using Octopus.Shared.Util;

namespace CalvaDor.ExecutionsV2.Model;

/// <summary>
/// Represents an error that occurred during an execution in a way that can be stored and retrieved later and also has
/// logic for identifying distinct kinds of errors.
/// </summary>
[DebuggerDisplay("Message: {Message}")]
public class KnownExecutionError : IDeepCloneable<KnownExecutionError>, IEquatable<KnownExecutionError>
{
    /// <summary>
    /// This backing field is null either when there is no inner error or when it has not been
    /// loaded yet; the InnerError getter tells the two apart by asking the lazy loader.
    /// </summary>
    KnownExecutionError? innerError;

    /// <summary>
    /// This is the only constructor that accepts a lazy loader, and it leaves InnerError unset.
    /// </summary>
    KnownExecutionError(
        KnownExecutionErrorId id,
        string message,
        string? stackTrace,
        string? exceptionTypeFullName,
        string? originalErrorAsString,
        KnownExecutionErrorType errorType,
        ILazyLoader? lazyLoader = null)
    {
        Id = id;
        Message = message;
        OriginalErrorAsString = originalErrorAsString;
        ErrorType = errorType;
        LazyLoader = lazyLoader;
        StackTrace = stackTrace;
        ExceptionTypeFullName = exceptionTypeFullName;
    }

    /// <summary>
    /// Json.NET deserialises through this constructor; LazyLoader stays null here, so InnerError
    /// comes only from the argument.
    /// </summary>
    [JsonConstructor]
    public KnownExecutionError(KnownExecutionErrorId id,
        string message,
        string? stackTrace,
        string? exceptionTypeFullName,
        string? originalErrorAsString,
        KnownExecutionErrorType errorType,
        KnownExecutionError? innerError) : this(
        id,
        message,
        stackTrace,
        exceptionTypeFullName,
        originalErrorAsString,
        errorType)
    {
        InnerError = innerError;
    }

    public KnownExecutionErrorId Id { get; private set; }
    public string Message { get; private set; }
    public string? StackTrace { get; private set; }
    public string? ExceptionTypeFullName { get; private set; }
    public string? OriginalErrorAsString { get; private set; }
    public KnownExecutionErrorType ErrorType { get; private set; }

    [JsonIgnore]
    public ILazyLoader? LazyLoader { get; }

    public KnownExecutionError? InnerError
    {
        // When the field is null and a loader exists, Load fills the field through the ref and
        // returns the value; with no loader the result is null.
        get => innerError ?? LazyLoader?.Load(this, ref innerError);
        private init => innerError = value;
    }

    public static KnownExecutionError Create(Exception exception)
    {
        // The stack trace and ToString text are read from the returned exception, not from the
        // argument.
        var exceptionWithStack = exception.EnsureExceptionHasStackTrace();

        // Aggregates are handled separately so that each inner exception becomes a sibling child
        // instead of one InnerError link.
        if (exceptionWithStack is AggregateException aggregateException)
        {
            return CreateAggregateKnownExecutionError(aggregateException);
        }

        // Recursion depth equals the length of the InnerException chain. For example, a
        // TargetInvocationException wrapping an InvalidOperationException gives a TargetInvocation
        // record whose InnerError is an Unknown record with no inner error.
        var inner = exceptionWithStack.InnerException != null ? Create(exceptionWithStack.InnerException) : null;

        return new(new(),
            exceptionWithStack.Message,
            exceptionWithStack.StackTrace,
            exceptionWithStack.GetType().FullName,
            exceptionWithStack.ToString(),
            GetExecutionExceptionType(exceptionWithStack),
            inner
        );
    }

    /// <summary>
    /// Keeps the outer exception's own fields but replaces its inner chain with an aggregate built
    /// from the supplied errors. The result is a plain KnownExecutionError, even when the exception
    /// is an AggregateException.
    /// </summary>
    public static KnownExecutionError Create(Exception exception, IReadOnlyCollection<KnownExecutionError> innerErrors)
    {
        var knownExecutionError = Create(exception);

        return new(knownExecutionError.Id,
            knownExecutionError.Message,
            knownExecutionError.StackTrace,
            exception.GetType().FullName,
            knownExecutionError.OriginalErrorAsString,
            knownExecutionError.ErrorType,
            CreateAggregateKnownExecutionError(innerErrors));
    }

    /// <summary>
    /// Has no stack trace or type name; the message also serves as the original text, so pretty
    /// printing and comparisons still have content.
    /// </summary>
    public static KnownExecutionError CreateGeneralError(string errorMessage)
    {
        return new(
            new(),
            errorMessage,
            null,
            null,
            errorMessage,
            KnownExecutionErrorType.GeneralError);
    }

    /// <summary>
    /// Records the ActivityFailedException type name even though no exception is thrown or
    /// captured.
    /// </summary>
    public static KnownExecutionError CreateActivityFailedError(string errorMessage)
    {
        return new(
            new(),
            errorMessage,
            null,
            typeof(ActivityFailedException).FullName,
            errorMessage,
            KnownExecutionErrorType.ActivityFailed);
    }

    /// <summary>
    /// Copies the inner error's message, stack and text, so the wrapper reads like the original
    /// failure while its type marks it as forced. The original stays reachable through InnerError.
    /// </summary>
    public static KnownExecutionError CreateForcedGuidedFailureError(KnownExecutionError innerError)
    {
        return new(
            new(),
            innerError.Message,
            innerError.StackTrace,
            typeof(ForcedGuidedFailureException).FullName,
            innerError.OriginalErrorAsString,
            KnownExecutionErrorType.ForcedGuidedFailureException,
            innerError);
    }

    /// <summary>
    /// Goes through Create, so the record gets the OperationCanceledException type name and
    /// category.
    /// </summary>
    public static KnownExecutionError CreateCancelledError() =>
        Create(new OperationCanceledException());

    static AggregateKnownExecutionError CreateAggregateKnownExecutionError(AggregateException aggregateException)
    {
        var knownExecutionErrors = new List<KnownExecutionError>();
        // With two or more inner exceptions, each one becomes a child. With exactly one,
        // InnerException (the first inner exception) is used. With none, the child list is empty.
        if (aggregateException.InnerExceptions.Count > 1)
            knownExecutionErrors.AddRange(aggregateException.InnerExceptions.Select(Create));
        else if (aggregateException.InnerException != null)
            knownExecutionErrors.Add(Create(aggregateException.InnerException));

        return new(
            new(),
            aggregateException.Message,
            aggregateException.StackTrace,
            aggregateException.GetType().FullName,
            aggregateException.ToString(),
            knownExecutionErrors
        );
    }

    static AggregateKnownExecutionError CreateAggregateKnownExecutionError(
        IReadOnlyCollection<KnownExecutionError> knownErrors)
    {
        // A new, never-thrown AggregateException is built only to borrow its default message, type
        // name and ToString text, so StackTrace is null here.
        var aggregateException = new AggregateException();
        return new(
            new(),
            aggregateException.Message,
            aggregateException.StackTrace,
            aggregateException.GetType().FullName,
            aggregateException.ToString(),
            knownErrors.ToList()
        );
    }

    public static KnownExecutionErrorType GetExecutionExceptionType(Exception exception)
    {
        // The first matching arm wins. TaskCanceledException derives from
        // OperationCanceledException, so it must stay above that arm or cancelled tasks would be
        // classified as operation cancellations. Exceptions matching no arm map to Unknown.
        return exception switch
        {
            KnownDeploymentFailureException => KnownExecutionErrorType.KnownDeploymentFailure,
            ActionFailedException => KnownExecutionErrorType.ActionFailedException,
            ActivityFailedException => KnownExecutionErrorType.ActivityFailed,
            TaskCanceledException => KnownExecutionErrorType.TaskCanceledException,
            OperationCanceledException => KnownExecutionErrorType.OperationCanceledException,
            ControlledFailureException => KnownExecutionErrorType.ControlledFailureException,
            AggregateException => KnownExecutionErrorType.MultipleErrors,
            System.Reflection.TargetInvocationException => KnownExecutionErrorType.TargetInvocation,
            TransientDeploymentTargetException => KnownExecutionErrorType.TransientTarget,
            Halibut.HalibutClientException => KnownExecutionErrorType.RpcError,
            ObjectDisposedException => KnownExecutionErrorType.ObjectDisposedException,
            Octopus.Core.Orchestration.Targets.Ssh.SshEndpointConnectionException =>
                KnownExecutionErrorType.SshTargetConnectionFailure,
            CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.ControlledActionFailedException =>
                KnownExecutionErrorType.ControlledActionFailed,
            ForcedGuidedFailureException => KnownExecutionErrorType.ForcedGuidedFailureException,
            ManualActionAbortedException => KnownExecutionErrorType.ManualActionAbortedException,
            ThreadAbortException => KnownExecutionErrorType.ThreadAbortException,
            KnownExecutionException knownExecutionException => knownExecutionException.KnownExecutionErrorType,
            _ => KnownExecutionErrorType.Unknown
        };
    }

    /// <summary>
    /// Returns null when the action completes; any exception, including cancellation, is returned
    /// as a record instead of being rethrown.
    /// </summary>
    public static KnownExecutionError? TryCatch(Action action)
    {
        try
        {
            action.Invoke();
            return null;
        }
        catch (Exception e)
        {
            return Create(e);
        }
    }

    // This is similar to try catch as we are catching any exception and returning a KnownExecutionError instance
    // In some cases this will catch TaskCanceledException depending on how the call chain is defined.
    // So you likely need to catch OperationCanceledException and rethrow it first before catching TaskCanceledException
    public static async Task<KnownExecutionError?> TryCatchAsync(
        Func<IExecutionCancellation, Task> action,
        IExecutionCancellation executionCancellation)
    {
        // Only exceptions from invoking or awaiting the action are captured; the cancellation
        // object is passed through unchanged.
        try
        {
            await action.Invoke(executionCancellation);
            return null;
        }
        catch (Exception e)
        {
            return Create(e);
        }
    }

    // This is similar to try catch as we are catching any exception and returning a KnownExecutionError instance
    // In some cases this will catch TaskCanceledException depending on how the call chain is defined.
    // So you likely need to catch OperationCanceledException and rethrow it first before catching TaskCanceledException
    public static async Task<KnownExecutionError?> TryCatchAsync(
        Func<CancellationToken, Task> action,
        CancellationToken cancellationToken)
    {
        // Behaves like the overload above, but with a plain CancellationToken.
        try
        {
            await action.Invoke(cancellationToken);
            return null;
        }
        catch (Exception e)
        {
            return Create(e);
        }
    }

    /// <summary>
    /// Compares every stored field, including Id, so records with the same content but different
    /// ids are unequal.
    /// </summary>
    public bool Equals(KnownExecutionError? other)
    {
        if (other is null) return false;

        return other.Id.Equals(Id)
               && other.Message == Message
               && other.StackTrace == StackTrace
               && other.ExceptionTypeFullName == ExceptionTypeFullName
               && other.OriginalErrorAsString == OriginalErrorAsString
               && other.ErrorType == ErrorType
               && (other.InnerError?.Equals(InnerError) ?? InnerError == null);
    }

    /// <summary>
    /// Rebuilds through the JSON constructor, so the clone has no lazy loader and always a concrete
    /// inner chain; reading InnerError here may load it first.
    /// </summary>
    public KnownExecutionError DeepClone()
    {
        return new(Id,
            Message,
            StackTrace,
            ExceptionTypeFullName,
            OriginalErrorAsString,
            ErrorType,
            InnerError?.DeepClone()
        );
    }
}
