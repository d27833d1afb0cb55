/*
 * After a machine is committed, raises a machine Added domain event for that model through
 * DomainEventService, passing null as the last argument.
 */
using Octopus.Core.DomainEvents;
using Octopus.Core.DomainEvents.Events;
using Octopus.Core.Model.Machines;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class MachineAddedEventWillFire : PersistenceRule<Machine, MachineResource>
    {
        /// <summary>
        /// Must be assigned before AfterCommit runs.
        /// </summary>
        public IDomainEventService DomainEventService { get; set; }
        public override string Description => "";

        protected override void AfterCommit(Machine model, MachineResource resource, ISpecialRuleContext context)
        {
            DomainEventService.RaiseMachineEvent(MachineEventType.Added, model, null);
        }
    }
}
