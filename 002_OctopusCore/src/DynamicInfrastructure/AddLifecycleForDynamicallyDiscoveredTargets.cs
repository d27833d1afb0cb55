/*
 * Keeps a lifecycle record for each deployment target in step with the target's IsDynamic flag.
 * Created events and modified events both go to one shared method. That method ignores machines
 * that are not deployment targets and looks up an existing lifecycle by the target's id. A missing
 * lifecycle on a dynamic target is created from the injected settings, and an existing lifecycle
 * on a target that is no longer dynamic is removed. An existing lifecycle on a target that is
 * still dynamic is left as it is.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.DynamicInfrastructure;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Events;
using Octopus.Core.Persistence;
using Serilog;

namespace Octopus.Core.DynamicInfrastructure
{
    public class AddLifecycleForDynamicallyDiscoveredTargets : IHandleDomainEvent<MachineCreatedDomainEvent>, IHandleDomainEvent<MachineModifiedDomainEvent>
    {
        readonly IDocumentStore<DynamicInfrastructureLifecycle, DynamicInfrastructureLifecycleId> dynamicInfrastructureLifecycleDocumentStore;
        readonly ILogger logger;
        /// <summary>
        /// Used only when a new lifecycle is created.
        /// </summary>
        readonly DynamicInfrastructureLifecycleSettings settings;

        public AddLifecycleForDynamicallyDiscoveredTargets(IDocumentStore<DynamicInfrastructureLifecycle, DynamicInfrastructureLifecycleId> dynamicInfrastructureLifecycleDocumentStore, ILogger logger, DynamicInfrastructureLifecycleSettings settings)
        {
            this.dynamicInfrastructureLifecycleDocumentStore = dynamicInfrastructureLifecycleDocumentStore;
            this.logger = logger;
            this.settings = settings;
        }

        public async Task Handle(MachineCreatedDomainEvent e, CancellationToken cancellationToken)
        {
            await HandleMachineEvent(e.Machine, cancellationToken);
        }

        public async Task Handle(MachineModifiedDomainEvent e, CancellationToken cancellationToken)
        {
            await HandleMachineEvent(e.Machine, cancellationToken);
        }

        async Task HandleMachineEvent(Model.Machines.Machine machine, CancellationToken cancellationToken)
        {
            // Only deployment targets take part in lifecycle tracking. Any other machine kind
            // returns without touching the store.
            if (machine is not DeploymentTarget target)
                return;

            // The lifecycle id wraps the target's id, so each target has at most one lifecycle.
            DynamicInfrastructureLifecycle? lifecycle = await dynamicInfrastructureLifecycleDocumentStore.GetOrNullAsync(new DynamicInfrastructureLifecycleId(target.Id), cancellationToken);
            // A missing lifecycle on a dynamic target is created. A missing lifecycle on a
            // non-dynamic target needs nothing.
            if (lifecycle == null && target.IsDynamic)
            {
                logger.Information("Creating lifecycle for dynamic infrastructure target {LifecycleDeploymentTargetName}", target.Name);
                lifecycle = DynamicInfrastructureLifecycle.Create(target, settings);
                await dynamicInfrastructureLifecycleDocumentStore.Add(lifecycle, cancellationToken);
            }
            else if (lifecycle != null && !target.IsDynamic)
            {
                logger.Information("Removing lifecycle for target {LifecycleDeploymentTargetName} as it is no longer managed dynamically", target.Name);
                await dynamicInfrastructureLifecycleDocumentStore.Remove(lifecycle, cancellationToken);
            }
        }
    }
}
