using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.ServerTasks;

/// <summary>
/// Holds the id of a interruption pull request as a string, compared without regard to case.
/// </summary>
public class InterruptionPullRequestId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public InterruptionPullRequestId(string value) : base(value)
    {
    }
}

public static class InterruptionPullRequestIdExtensionMethods
{
    /// <summary>
    /// A null string gives a null id, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static InterruptionPullRequestId? ToInterruptionPullRequestId(this string? value) => value == null ? null : new InterruptionPullRequestId(value);
}
