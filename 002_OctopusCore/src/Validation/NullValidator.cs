/*
 * Implements FluentValidation's IValidator as a placeholder that claims no type. Every descriptor
 * and validation entry point throws InvalidOperationException. The async methods throw inside
 * their async bodies, so the exception surfaces through the returned task rather than at the call.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using FluentValidation.Results;

namespace Octopus.Core.Validation;

public class NullValidator : IValidator
{
    public bool CanValidateInstancesOfType(Type type)
    {
        // Returning false lets callers that check the type first skip this validator before they
        // reach the throwing members.
        return false;
    }

    public IValidatorDescriptor CreateDescriptor()
    {
        throw CreateUsageWarningException();
    }

    public ValidationResult Validate(object instance)
    {
        throw CreateUsageWarningException();
    }

    public ValidationResult Validate(IValidationContext context)
    {
        throw CreateUsageWarningException();
    }

#pragma warning disable CS1998
    public async Task<ValidationResult> ValidateAsync(object instance, CancellationToken cancellation = new())
    {
        throw CreateUsageWarningException();
    }

    public async Task<ValidationResult> ValidateAsync(IValidationContext context, CancellationToken cancellation = new())
    {
        throw CreateUsageWarningException();
    }
#pragma warning restore CS1998

    private InvalidOperationException CreateUsageWarningException()
    {
        return new InvalidOperationException("NullValidator should never be invoked.");
    }
}
