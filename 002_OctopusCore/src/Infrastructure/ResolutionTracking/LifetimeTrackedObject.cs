/*
 * Wraps a tracked object with its creation time and correlation id, rejecting null for either
 * reference. Disposing the wrapper does not touch the target; it only raises OnDisposing, which
 * the background worker uses to drop the entry.
 */
using Octopus.Core.Infrastructure.Correlation;

namespace Octopus.Core.Infrastructure.ResolutionTracking;

public class LifetimeTrackedObject : IDisposable
{
    public LifetimeTrackedObject(object target, DateTimeOffset createdAt, CorrelationId correlationId)
    {
        Target = target ?? throw new ArgumentNullException(nameof(target));
        CreatedAt = createdAt;
        CorrelationId = correlationId ?? throw new ArgumentNullException(nameof(correlationId));
    }

    public object Target { get; }
    public DateTimeOffset CreatedAt { get; }
    public CorrelationId CorrelationId { get; }
    public event EventHandler<EventArgs>? OnDisposing;

    public void Dispose()
    {
        // Each call raises the event again; with no subscribers the call does nothing.
        OnDisposing?.Invoke(this, EventArgs.Empty);
    }
}
