/*
 * Registers three domain-event observers under the same service; each is a separate registration
 * of IObserveDomainEvents.
 */
using Autofac;
using Octopus.Core.DomainEvents;
using CalvaDor.Orchestration.Deploy.AutoDeploy;

namespace CalvaDor.Orchestration.Policies
{
    public class MachinePolicyModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            builder.RegisterType<MachineDomainEventListener>().As<IObserveDomainEvents>();
            builder.RegisterType<DeploymentDomainEventListener>().As<IObserveDomainEvents>();
            builder.RegisterType<AutoDeployDomainEventListener>().As<IObserveDomainEvents>();
        }
    }
}
