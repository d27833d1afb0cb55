/*
 * Stops a deployment from being created in an environment that an active deployment freeze covers
 * at the queue time.
 */
using System;
using System.Linq;
using Octopus.Core.Features.DeploymentFreezes;
using Octopus.Core.Features.Projects.Releases.Deployments;
using Octopus.Core.Model.DeploymentFreezes;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Orchestration.ServerTasks.Deploy;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Validators;

public class FrozenDeploymentEnvironmentValidator : IFrozenDeploymentEnvironmentValidator
{
    readonly IShouldIgnoreDeploymentFreezes shouldIgnoreDeploymentFreezes;

    public FrozenDeploymentEnvironmentValidator(IShouldIgnoreDeploymentFreezes shouldIgnoreDeploymentFreezes)
    {
        this.shouldIgnoreDeploymentFreezes = shouldIgnoreDeploymentFreezes;
    }

    /// <summary>
    /// TExecution is compared by exact type, so only Deployment itself goes through the check; any
    /// other execution type returns at once.
    /// </summary>
    public void Validate<TExecution>(IQueryable<DeploymentFreeze> freezes, DeploymentEnvironmentBase environment, Project project, DateTimeOffset queueTime) where TExecution : IExecution
    {
        // return early if this is not running via deployment process
        if (typeof(TExecution) != typeof(Deployment))
        {
            return;
        }

        // Freezes are filtered by queue time, project and environment, with the ignore policy
        // passed in. Every matching freeze is named in the exception, separated by commas.
        var activeFreezes = freezes.GetActive(queueTime, project.Id.ToProjectId(), environment.Id.ToDeploymentEnvironmentId(), shouldIgnoreDeploymentFreezes);
        if (activeFreezes.Any())
        {
            throw new DeploymentCreationFailedException($"The environment {environment.Name} is frozen by {string.Join(", ", activeFreezes.Select(f => f.Name))}.");
        }
    }
}
