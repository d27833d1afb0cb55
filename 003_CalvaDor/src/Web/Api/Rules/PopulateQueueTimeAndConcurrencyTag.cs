/*
 * Stamps a task with the current UTC time as its queue time just before it is stored, and falls
 * back to the task name when no concurrency tag is given.
 */
using System;
using CalvaDor.Web.Infrastructure.Api;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Api.Rules
{
    public class PopulateQueueTimeAndConcurrencyTag : PersistenceRule<ServerTask, TaskResource>
    {
        public override string Description => "Populates the QueueTime and ConcurrencyTag properties of a task";

        protected override void AfterMapBeforeStore(ServerTask model, TaskResource resource, ISpecialRuleContext context)
        {
            model.QueueTime = DateTimeOffset.UtcNow;

            // A null, empty or whitespace-only tag is replaced; any other supplied tag is kept.
            if (string.IsNullOrWhiteSpace(model.ConcurrencyTag))
                model.ConcurrencyTag = model.Name;
        }
    }
}
