/*
 * Plans acquisition tasks from a deployment plan.
 */
using System.Collections.Generic;
using Octopus.Core.Tasks;

namespace CalvaDor.Orchestration.Deploy.Acquire
{
    public interface IAcquisitionTaskPlanner
    {
        IEnumerable<Planned<IAcquisitionTask>> PlanTasks(DeploymentPlan plan);
    }
}
