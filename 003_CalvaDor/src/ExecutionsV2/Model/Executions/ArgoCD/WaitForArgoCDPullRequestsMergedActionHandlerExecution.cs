/*
 * Base for the pull-request wait execution: it stores the Guid as Id, keeps its own execution id,
 * and defines the action-context key that holds the interruption id.
 */
using System;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus;

namespace CalvaDor.ExecutionsV2.Model.Executions.ArgoCD
{
    public abstract class WaitForArgoCDPullRequestsMergedActionHandlerExecution : ServerActionHandlerExecution
    {
        /// <summary>
        /// The resumption execution reads this same text as a literal, so the two must stay equal.
        /// </summary>
        public const string InterruptionIdKey = "InterruptionId";

        public WaitForArgoCDPullRequestsMergedExecutionId WaitForArgoCDPullRequestsMergedExecutionId { get; protected set; }

        protected WaitForArgoCDPullRequestsMergedActionHandlerExecution(Guid id, WaitForArgoCDPullRequestsMergedExecutionId executionId)
        {
            Id = id;
            WaitForArgoCDPullRequestsMergedExecutionId = executionId;
        }
    }
}
