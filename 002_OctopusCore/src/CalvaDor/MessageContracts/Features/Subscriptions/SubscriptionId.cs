using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.Subscriptions;

/// <summary>
/// Holds the id of a subscription as a string, compared without regard to case.
/// </summary>
public class SubscriptionId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public SubscriptionId(string value) : base(value)
    {
    }
}

public static class SubscriptionIdExtensionMethods
{
    /// <summary>
    /// A null string gives null, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static SubscriptionId? ToSubscriptionId(this string? value) => value == null ? null : new SubscriptionId(value);
}
