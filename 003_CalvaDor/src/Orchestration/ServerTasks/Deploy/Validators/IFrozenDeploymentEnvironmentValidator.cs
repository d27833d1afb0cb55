/*
 * Validates an environment and a project against a queryable set of deployment freezes as of a
 * queue time, generic over the execution type; it returns void, so it gives no result value to
 * check.
 */
using System.Linq;
using CalvaDor.MessageContracts;
using Octopus.Core.Model.DeploymentFreezes;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Data;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Validators
{
    public interface IFrozenDeploymentEnvironmentValidator
    {
        void Validate<TExecution>(
            IQueryable<DeploymentFreeze> freezes,
            DeploymentEnvironmentBase environment,
            Project project,
            System.DateTimeOffset queueTime
        )
            where TExecution : IExecution;
    }
}
