using System;

namespace CalvaDor.MessageContracts.Attributes;

/// <summary>
/// Marks a command published from a service message that may be sent again when it fails; the
/// executor retries it up to MaxRetryAttempts times after the first try.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class CanRetryServiceMessagePublishAttribute : Attribute
{
    public CanRetryServiceMessagePublishAttribute(int maxRetryAttempts)
    {
        MaxRetryAttempts = maxRetryAttempts;
    }

    public int MaxRetryAttempts { get; }
}
