/*
 * Declares a retention cleanup for one deployment target. Clean receives the execution plan, the
 * target, a retention period and a named policy set, and writes its output to the task log.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Model.Machines.DeploymentTargets;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts;

namespace CalvaDor.Orchestration.ServerTasks.Deploy;

#nullable disable

/*
 * Required to be public by api extension assembly.
 */
public interface IFROZEN_RetentionPolicyTask
{
    Task Clean(
        ExecutionPlan plan,
        DeploymentTarget deploymentTarget,
        RetentionPeriod retentionPeriod,
        string retentionPolicySet,
        ITaskLog taskLog,
        CancellationToken cancellationToken);
}
#nullable restore
