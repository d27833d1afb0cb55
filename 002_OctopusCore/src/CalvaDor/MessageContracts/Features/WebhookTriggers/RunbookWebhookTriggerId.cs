using System.Diagnostics.CodeAnalysis;
using Octopus.TinyTypes;

namespace CalvaDor.MessageContracts.Features.WebhookTriggers;

/// <summary>
/// Holds the id of a runbook webhook trigger as a string, compared without regard to case.
/// </summary>
public class RunbookWebhookTriggerId : CaseInsensitiveStringTinyType, IIdTinyType
{
    public RunbookWebhookTriggerId(string value) : base(value)
    {
    }
}

public static class RunbookWebhookTriggerIdExtensionMethods
{
    /// <summary>
    /// A null string gives a null id, so optional values convert without a guard at the call site.
    /// </summary>
    [return: NotNullIfNotNull(nameof(value))]
    public static RunbookWebhookTriggerId? ToRunbookWebhookTriggerId(this string? value) => value == null ? null : new RunbookWebhookTriggerId(value);
}
