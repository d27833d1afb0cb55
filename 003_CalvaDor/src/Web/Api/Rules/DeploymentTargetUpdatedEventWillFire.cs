/*
 * Raises machine domain events when the API changes a deployment target's roles, scoping or
 * enabled state. BeforeMap keeps a snapshot in instance fields: the IsDisabled flag and a hash of
 * the Roles, EnvironmentIds, TenantIds and TenantTags strings. AfterCommit recomputes the hash and
 * compares both values with that snapshot. A different hash raises RolesUpdated, and a change in
 * IsDisabled raises MachineDisabled or MachineEnabled. BeforeMap must run on the same instance
 * before AfterCommit, because the comparison reads the values it stored.
 */
using System.Linq;
using Octopus.Core.DomainEvents;
using Octopus.Core.DomainEvents.Events;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class DeploymentTargetUpdatedEventWillFire : PersistenceRule<DeploymentTarget, DeploymentTargetResource>
    {
        bool isDisabledBeforeMap;
        private int EventTriggerHashBeforeMap { get; set; }

        public IDomainEventService DomainEventService { get; set; }

        public override string Description => "";

        protected override void BeforeMap(DeploymentTarget model, DeploymentTargetResource resource, ISpecialRuleContext context)
        {
            // The string forms of the four values are joined with commas and hashed into one int,
            // so a single comparison covers all four.
            var tempTriggerHash = string.Join(",", 
                model.Roles.ToString(),
                model.EnvironmentIds.ToString(),
                model.TenantIds.ToString(),
                model.TenantTags.ToString())
                .GetHashCode();

            // Capture current state of relevant DeploymentTarget properties prior to commit
            isDisabledBeforeMap = model.IsDisabled;
            EventTriggerHashBeforeMap = tempTriggerHash;
        }

        protected override void AfterCommit(DeploymentTarget model, DeploymentTargetResource resource, ISpecialRuleContext context)
        {
            // Capture state of relevant DeploymentTarget properties after commit
            var tempTriggerHash = string.Join(",",
                model.Roles.ToString(),
                model.EnvironmentIds.ToString(),
                model.TenantIds.ToString(),
                model.TenantTags.ToString())
                .GetHashCode();
            
            // if these things aren't equal - we should raise an event
            if (tempTriggerHash != EventTriggerHashBeforeMap)
            {
                // This one RolesUpdated event covers a hash difference from any of the four
                // values, not only roles.
                DomainEventService.RaiseMachineEvent(MachineEventType.RolesUpdated, model);
            }

            if (isDisabledBeforeMap != model.IsDisabled)
            {
                // Example: a target that was disabled before mapping and is enabled after commit
                // raises MachineEnabled. No event fires when the flag is unchanged.
                var eventType = model.IsDisabled ? MachineEventType.MachineDisabled : MachineEventType.MachineEnabled;

                DomainEventService.RaiseMachineEvent(eventType, model);
            }
        }
    }
}
