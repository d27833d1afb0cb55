using System;
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Attributes;

/// <summary>
/// A name must have text and no leading or trailing white space; a missing value passes.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class NameAttribute : ValidationAttribute
{
    public NameAttribute() : base("{0} must not be blank or start or end with white space.")
    {
    }

    public override bool IsValid(object? value)
    {
        return value is null || value is string name && !string.IsNullOrWhiteSpace(name) && name.Trim() == name;
    }
}
