/*
 * Carries the lifecycle that hit its unhealthy limit, raised by TargetUnhealthy right after it
 * marks the process Completed.
 */
namespace Octopus.Core.Model.DynamicInfrastructure
{
    public class DynamicInfrastructureLifecycleTerminatedDomainEvent : IDomainEvent
    {
        public DynamicInfrastructureLifecycleTerminatedDomainEvent(DynamicInfrastructureLifecycle lifecycle)
        {
            Lifecycle = lifecycle;
        }

        public DynamicInfrastructureLifecycle Lifecycle { get; }
    }
}
