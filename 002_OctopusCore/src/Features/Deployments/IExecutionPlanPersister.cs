using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Octopus.Variables;

namespace Octopus.Core.Features.Deployments
{
    /// <summary>
    /// Records the execution plan of a deployment run together with the packages and Git resources
    /// it acquired.
    /// </summary>
    public interface IExecutionPlanPersister
    {
        /// <summary>
        /// Persists the execution plan for the deployment
        /// </summary>
        /// <param name="executionId">The execution id</param>
        /// <param name="executionType">The execution type</param>
        /// <param name="projectId">The id of the project for the deployment</param>
        /// <param name="deploymentState">The current state of the deployment</param>
        /// <param name="uniqueAcquiredPackageIds">A collection of unique packages id</param>
        /// <param name="uniqueAcquiredGitResourceIds">A collection 0f unique git id</param>
        /// <param name="executionPlanLogContext">The execution plan log context</param>
        /// <param name="variableCollection">The variable collection</param>
        /// <param name="cancellationToken">The cancellation token</param>
        Task Persist(
            ModellingExecutionId executionId,
            ExecutionType executionType,
            ProjectId projectId,
            DeploymentState deploymentState,
            HashSet<string> uniqueAcquiredPackageIds,
            HashSet<string> uniqueAcquiredGitResourceIds,
            ExecutionPlanLogContext executionPlanLogContext,
            VariableCollection variableCollection,
            CancellationToken cancellationToken);
    }
}
