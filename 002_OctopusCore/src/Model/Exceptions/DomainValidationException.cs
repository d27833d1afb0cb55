/*
 * Wraps a FluentValidation result in a domain exception, uses the result's text as the message and
 * keeps the result for callers.
 */
using FluentValidation.Results;

namespace Octopus.Core.Model.Exceptions
{
    public class DomainValidationException : DomainException
    {
        public DomainValidationException(ValidationResult result) : base(result.ToString())
        {
            Result = result;
        }

        public ValidationResult Result { get; }
    }
}
