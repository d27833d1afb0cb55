/*
 * Names what a compliance policy targets as a type label plus an id. Execution builds a reference
 * for a server task, using the label "ExecutionServerTask" and the task's id.
 */
using Octopus.Core.Model.ServerTasks;

namespace Octopus.Core.Model.CompliancePolicies
{
    public record CompliancePolicyTargetReference(string Type, string Id)
    {
        public static CompliancePolicyTargetReference Execution(ServerTask task)
        {
            return new CompliancePolicyTargetReference("ExecutionServerTask", task.Id);
        }
    }
}
