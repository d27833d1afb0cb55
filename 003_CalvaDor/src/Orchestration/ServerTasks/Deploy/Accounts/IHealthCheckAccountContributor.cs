/*
 * Declares an asynchronous contributor that receives a DeploymentTarget and a VariableCollection
 * to add account-related values to. It logs through the given task log and takes a cancellation
 * token.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Machines.DeploymentTargets;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Accounts
{
    public interface IHealthCheckAccountContributor
    {
        Task Contribute(DeploymentTarget deploymentTarget, VariableCollection collection, ITaskLog taskLog, CancellationToken cancellationToken);
    }
}
