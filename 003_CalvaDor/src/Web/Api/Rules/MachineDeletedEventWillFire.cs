/*
 * After a deployment target is committed, raises a machine Deleted domain event for that model
 * through DomainEventService, passing null as the last argument.
 */
using Octopus.Core.DomainEvents;
using Octopus.Core.DomainEvents.Events;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class MachineDeletedEventWillFire : PersistenceRule<DeploymentTarget, MachineResource>
    {
        public IDomainEventService DomainEventService { get; set; }
        public override string Description => "";

        /// <summary>
        /// Runs at the AfterCommit stage, after the stored change has been committed rather than
        /// before storing.
        /// </summary>
        protected override void AfterCommit(DeploymentTarget model, MachineResource resource, ISpecialRuleContext context)
        {
            DomainEventService.RaiseMachineEvent(MachineEventType.Deleted, model, null);
        }
    }
}
