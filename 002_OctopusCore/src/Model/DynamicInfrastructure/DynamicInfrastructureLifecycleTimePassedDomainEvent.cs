/*
 * Carries the lifecycle whose check interval elapsed, raised by TimePasses right after it records
 * the new queued time.
 */
namespace Octopus.Core.Model.DynamicInfrastructure
{
    public class DynamicInfrastructureLifecycleTimePassedDomainEvent : IDomainEvent
    {
        public DynamicInfrastructureLifecycleTimePassedDomainEvent(DynamicInfrastructureLifecycle lifecycle)
        {
            Lifecycle = lifecycle;
        }

        public DynamicInfrastructureLifecycle Lifecycle { get; }
    }
}
