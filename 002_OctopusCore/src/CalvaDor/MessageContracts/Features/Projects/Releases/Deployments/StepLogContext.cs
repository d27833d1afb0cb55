using CalvaDor.MessageContracts.Diagnostics;

namespace CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

/// <summary>
/// Ties a planned step, by its slug, to the correlation id of its part of the task log.
/// </summary>
public class StepLogContext
{
    public StepLogContext(string slug, CorrelationId correlationId)
    {
        Slug = slug;
        CorrelationId = correlationId;
    }

    public string Slug { get; }

    public CorrelationId CorrelationId { get; }
}
