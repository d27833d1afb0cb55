using System;
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;

namespace CalvaDor.MessageContracts.Attributes;

/// <summary>
/// A slug is lower-case letters and digits in words joined by single hyphens, such as
/// "my-project-2"; a missing value passes.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class SlugAttribute : ValidationAttribute
{
    static readonly Regex SlugPattern = new("^[a-z0-9]+(-[a-z0-9]+)*$", RegexOptions.Compiled);

    public SlugAttribute() : base("{0} must contain only lower-case letters, digits and single hyphens between them.")
    {
    }

    public override bool IsValid(object? value)
    {
        return value is null || value is string slug && SlugPattern.IsMatch(slug);
    }
}
