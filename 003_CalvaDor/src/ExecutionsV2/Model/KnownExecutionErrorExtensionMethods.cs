/*
 * Presents stored errors. PrettyPrint converts a KnownExecutionError tree into ExceptionData nodes
 * for PrettyPrinter, where aggregates contribute their Errors list and other errors at most their
 * InnerError. UnpackFromContainers strips single-child aggregates and target-invocation wrappers.
 * GetKnownExecutionException rebuilds a chain of exceptions from the InnerError links.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Octopus.Common.MessageContracts.ServiceBus;
using Octopus.Core.ExecutionsV2.Executions;
using Octopus.Diagnostics;

namespace CalvaDor.ExecutionsV2.Model;

public static class KnownExecutionErrorExtensionMethods
{
    public static string PrettyPrint(this KnownExecutionError knownExecutionError, bool printStackTrace = true)
    {
        return PrettyPrinter.Print(knownExecutionError.CreateExceptionData(), printStackTrace);
    }

    /// <summary>
    /// In some cases there may be container errors that provide no additional context to the true underlying error.
    /// These containers errors can be discarded to give a more clear pretty print.
    /// </summary>
    public static KnownExecutionError UnpackFromContainers(
        this KnownExecutionError knownExecutionError
    )
    {
        // A single-child aggregate returns its child without further unpacking. For example, an
        // aggregate holding a TargetInvocation record that wraps X returns the TargetInvocation
        // record, not X.
        if (knownExecutionError is AggregateKnownExecutionError aggregateKnownExecutionError &&
            aggregateKnownExecutionError.Errors.Count == 1)
            return aggregateKnownExecutionError.Errors[0];

        // Recursion continues, so nested target-invocation wrappers are all removed down to the
        // first non-wrapper.
        if (knownExecutionError.ErrorType == KnownExecutionErrorType.TargetInvocation &&
            knownExecutionError.InnerError != null)
            return knownExecutionError.InnerError.UnpackFromContainers();

        return knownExecutionError;
    }

    [return: NotNullIfNotNull(nameof(knownExecutionError))]
    public static KnownExecutionException? GetKnownExecutionException(
        this KnownExecutionError? knownExecutionError)
    {
        if (knownExecutionError == null)
        {
            return null;
        }

        // Follows only InnerError, so the children of an aggregate are not carried into the
        // rebuilt exception.
        var innerException = knownExecutionError.InnerError?.GetKnownExecutionException();
        return new(
            knownExecutionError.Message,
            knownExecutionError.StackTrace,
            knownExecutionError.OriginalErrorAsString,
            innerException,
            knownExecutionError.ErrorType
        );
    }

    static ExceptionData CreateExceptionData(this KnownExecutionError knownExecutionError)
    {
        var exceptions = new List<ExceptionData>();
        if (knownExecutionError is AggregateKnownExecutionError aggregateKnownExecutionError)
            exceptions.AddRange(aggregateKnownExecutionError.Errors.Select(e => e.CreateExceptionData()));
        else if (knownExecutionError.InnerError != null)
            exceptions.Add(knownExecutionError.InnerError.CreateExceptionData());

        // The first child is also passed as the single inner item while the full list is kept;
        // with no children it is null.
        return new(
            knownExecutionError.ErrorType.GetExceptionDataType(),
            knownExecutionError.Message,
            knownExecutionError.ExceptionTypeFullName,
            knownExecutionError.StackTrace,
            null,
            exceptions.FirstOrDefault(),
            exceptions
        );
    }

    static ExceptionDataType GetExceptionDataType(
        this KnownExecutionErrorType knownExecutionErrorType)
    {
        // Only these three categories have a dedicated data type; every other category maps to
        // Unspecified.
        return knownExecutionErrorType switch
        {
            KnownExecutionErrorType.MultipleErrors => ExceptionDataType.MultipleExceptions,
            KnownExecutionErrorType.OperationCanceledException => ExceptionDataType.UserCancellation,
            KnownExecutionErrorType.ControlledFailureException => ExceptionDataType.ControlledFailureException,
            _ => ExceptionDataType.Unspecified
        };
    }
}
