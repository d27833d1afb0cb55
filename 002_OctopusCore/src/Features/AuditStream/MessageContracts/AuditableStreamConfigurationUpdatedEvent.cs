/*
 * Empty event published after the audit stream configuration is saved; its arrival alone is the
 * signal.
 */
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.AuditStream.MessageContracts;

[MessageContract]
public class AuditableStreamConfigurationUpdatedEvent : IEvent
{
    
}
