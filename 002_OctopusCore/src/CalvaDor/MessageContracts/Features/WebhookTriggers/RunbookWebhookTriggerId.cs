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
