/*
 * Records a hash of the machine's roles, environments, tenants and tenant tags, plus its disabled
 * flag, before mapping. After commit it compares them with the saved model and raises Modified,
 * Disabled or Enabled machine events through the domain event service. Events fire only after
 * commit, and the before-values live in instance fields between the two calls.
 */
using Octopus.Core.DomainEvents;
using Octopus.Core.DomainEvents.Events;
using Octopus.Core.Model.Environments;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class MachineUpdatedEventWillFire : PersistenceRule<Machine, MachineResource>
    {
        private bool isDisabledBeforeMap;

        public IDomainEventService DomainEventService { get; set; }

        public override string Description
        {
            get { return ""; }
        }

        private int EventTriggerHashBeforeMap { get; set; }

        protected override void BeforeMap(Machine model, MachineResource resource, ISpecialRuleContext context)
        {
            // The same expression is repeated in AfterCommit; both must stay identical or the
            // comparison would be meaningless.
            var hash = string.Join(",", model.Roles.ToString(), model.EnvironmentIds.ToString(), model.TenantIds.ToString(), model.TenantTags.ToString()).GetHashCode();
            isDisabledBeforeMap = model.IsDisabled;

            EventTriggerHashBeforeMap = hash;
        }

        protected override void AfterCommit(Machine model, MachineResource resource, ISpecialRuleContext context)
        {
            var hash = string.Join(",", model.Roles.ToString(), model.EnvironmentIds.ToString(), model.TenantIds.ToString(), model.TenantTags.ToString()).GetHashCode();
            if (hash != EventTriggerHashBeforeMap)
            {
                DomainEventService.RaiseMachineEvent(MachineEventType.Modified, model, null);
            }

            if (isDisabledBeforeMap != model.IsDisabled)
            {
                // The new state decides the event: now disabled raises Disabled, otherwise
                // Enabled.
                var machineEvent = model.IsDisabled ? MachineEventType.Disabled : MachineEventType.Enabled;
                DomainEventService.RaiseMachineEvent(machineEvent, model, null);
            }
        }
    }
}
