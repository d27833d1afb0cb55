/*
 * Domain event holding the Interruption it was raised for.
 */
namespace Octopus.Core.Model.ServerTasks;

public class InterruptionSubmittedDomainEvent : IDomainEvent
{
    public Interruption Interruption { get; }

    public InterruptionSubmittedDomainEvent(Interruption interruption) => Interruption = interruption;
}
