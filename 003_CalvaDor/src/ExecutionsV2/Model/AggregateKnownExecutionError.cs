/*
 * Represents several known execution errors as one error, with its type fixed to multiple errors
 * and the last base argument passed as null.
 */
using System.Collections.Generic;
using Octopus.Common.MessageContracts.ServiceBus;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

namespace CalvaDor.ExecutionsV2.Model
{
    public class AggregateKnownExecutionError : KnownExecutionError
    {
        public AggregateKnownExecutionError(KnownExecutionErrorId id, string message, string? stackTrace, string? exceptionTypeFullName, string? originalErrorAsString, List<KnownExecutionError> errors)
            : base(id, message, stackTrace, exceptionTypeFullName, originalErrorAsString, KnownExecutionErrorType.MultipleErrors, null)
        {
            // The caller's list instance is stored as is. Changes made later through that list
            // still show through this read-only view.
            Errors = errors;
        }

        public IReadOnlyList<KnownExecutionError> Errors { get; }
    }
}
