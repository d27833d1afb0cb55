/*
 * Receives each raised event for streaming, and accepts a replacement stream configuration
 * asynchronously.
 */
using Octopus.Core.Model.Events;

namespace Octopus.Core.Auditing.AuditStream;

public interface IAuditStreamer
{
    void EventRaised(Event @event);
    Task SetAuditStreamConfiguration(AuditStreamConfiguration auditStreamConfiguration, CancellationToken cancellationToken);
}
