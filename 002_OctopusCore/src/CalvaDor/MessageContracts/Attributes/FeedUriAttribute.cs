using System;
using System.ComponentModel.DataAnnotations;

namespace CalvaDor.MessageContracts.Attributes;

/// <summary>
/// A feed's address must be an absolute URI (a web address or a file share); a missing value
/// passes, leaving that to [Required].
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class FeedUriAttribute : ValidationAttribute
{
    public FeedUriAttribute() : base("{0} must be an absolute URI.")
    {
    }

    public override bool IsValid(object? value)
    {
        return value is null || value is string uri && Uri.TryCreate(uri, UriKind.Absolute, out _);
    }
}
