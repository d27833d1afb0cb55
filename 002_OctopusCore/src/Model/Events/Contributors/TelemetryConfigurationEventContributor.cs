/*
 * Supplies audit event text for telemetry configuration documents, yielding exactly one
 * fixed-message event each time one is created, changed or deleted.
 */
using Octopus.Core.Model.Telemetry;

namespace Octopus.Core.Model.Events.Contributors;

public class TelemetryConfigurationEventContributor : DefaultEventContributor<TelemetryConfiguration, string>
{
    public override async IAsyncEnumerable<EventBuilder> Created(TelemetryConfiguration task, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Awaiting an already-finished task gives this async iterator an await without suspending
        // it, which avoids the compiler warning for async methods that never await.
        await Task.CompletedTask;
        yield return Event.Build(EventCategory.Created).Append("Telemetry Configuration was created.");
    }

    /// <summary>
    /// Neither document is inspected, so the event never says which settings differed.
    /// </summary>
    public override async IAsyncEnumerable<EventBuilder> Modified(TelemetryConfiguration fromDocument, TelemetryConfiguration toDocument, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        yield return Event.Build(EventCategory.Modified).Append("Telemetry Configuration was changed.");
    }

    public override async IAsyncEnumerable<EventBuilder> Deleted(TelemetryConfiguration task, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        yield return Event.Build(EventCategory.Deleted).Append("Telemetry Configuration was deleted.");
    }
}
