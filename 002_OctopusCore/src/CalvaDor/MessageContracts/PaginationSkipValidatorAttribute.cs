using System;
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts;

/// <summary>
/// A page's skip must not be negative; a missing value passes.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class PaginationSkipValidatorAttribute : ValidationAttribute
{
    public PaginationSkipValidatorAttribute() : base("{0} must be zero or greater.")
    {
    }

    public override bool IsValid(object? value)
    {
        return value is null || value is int skip && skip >= 0;
    }
}
