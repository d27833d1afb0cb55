/*
 * Domain exception wrapping a FluentValidation result: the message is the result's ToString text,
 * and the full result stays reachable through Result.
 */
using FluentValidation.Results;

namespace Octopus.Core.Model.Exceptions
{
    public class ValidationException : DomainException
    {
        public ValidationException(ValidationResult result) : base(result.ToString())
        {
            Result = result;
        }

        public ValidationResult Result { get; }
    }
}
