/*
 * Raises machine events for a worker once its change is committed. BeforeMap records the disabled
 * flag and a hash of the pool-id text in instance state. AfterCommit compares them with the
 * committed model. So the same instance must see BeforeMap before AfterCommit for the same worker.
 */
using Octopus.Core.DomainEvents;
using Octopus.Core.DomainEvents.Events;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class WorkerUpdatedEventWillFire : PersistenceRule<Worker, WorkerResource>
    {
        private bool isDisabledBeforeMap;

        public IDomainEventService DomainEventService { get; set; }

        public override string Description => "";

        int EventTriggerHashBeforeMap { get; set; }

        protected override void BeforeMap(Worker model, WorkerResource resource, ISpecialRuleContext context)
        {
            // Joining a single string returns it unchanged, so this hashes the interpolated
            // WorkerPoolIds text; it is compared only with the hash taken in AfterCommit.
            var eventTriggerHash = string.Join(",", $"{model.WorkerPoolIds}").GetHashCode();

            isDisabledBeforeMap = model.IsDisabled;
            EventTriggerHashBeforeMap = eventTriggerHash;
        }

        protected override void AfterCommit(Worker model, WorkerResource resource, ISpecialRuleContext context)
        {
            var eventTriggerHashAfterStore = string.Join(",", $"{model.WorkerPoolIds}").GetHashCode();

            // Pool and enable-state changes are checked separately, so one commit can raise both
            // events.
            if (eventTriggerHashAfterStore != EventTriggerHashBeforeMap)
            {
                DomainEventService.RaiseMachineEvent(MachineEventType.WorkerPoolChanged, model);
            }

            if (isDisabledBeforeMap != model.IsDisabled)
            {
                // The event reflects the new state, for example Disabled when a worker that was
                // enabled is now disabled.
                var eventType = model.IsDisabled ? MachineEventType.Disabled : MachineEventType.Enabled;
                DomainEventService.RaiseMachineEvent(eventType, model);
            }
        }
    }
}
