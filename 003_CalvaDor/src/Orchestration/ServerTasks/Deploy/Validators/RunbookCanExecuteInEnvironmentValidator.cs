/*
 * Rejects a runbook run in an environment outside the runbook's scope by throwing a deployment
 * creation failure. The scope is either an explicit environment list or the environments reached
 * through the lifecycles that the project's channels reference. Any other scope value passes
 * without a check.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Orchestration.ServerTasks.Deploy;
using Octopus.Core.RelationalStorage;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Validators;

public class RunbookCanExecuteInEnvironmentValidator : IValidateRunbookCanExecuteInEnvironment
{
    readonly ILifecycleService lifecycleService;

    public RunbookCanExecuteInEnvironmentValidator(ILifecycleService lifecycleService)
    {
        this.lifecycleService = lifecycleService;
    }

    public async Task Validate(IOctopusQueryExecutor queryExecutor, Runbook runbook, Tenant? tenant, DeploymentEnvironmentBase environment, CancellationToken cancellationToken)
    {
        // The project is loaded with all permissions, so the lifecycle check does not depend on
        // what the calling user can see.
        var userScopedOctopusExecutor = queryExecutor.AsUserWithAllPermissions();
        switch (runbook.EnvironmentScope)
        {
            case RunbookEnvironmentScope.Specified:
                // An ephemeral environment is judged only by its parent's id, so a runbook scoped
                // to the parent can run in any of that parent's ephemeral children.
                if (environment is EphemeralDeploymentEnvironment ephemeralEnvironment)
                {
                    if (!runbook.Environments.Contains(ephemeralEnvironment.ParentEnvironmentId.ToDeploymentEnvironmentId()))
                    {
                        throw new DeploymentCreationFailedException($"Runbook cannot be executed for parent environment {ephemeralEnvironment.ParentEnvironmentId}. Please check your runbook Environment settings", appendRemedy: true);
                    }
                }
                else if (!runbook.Environments.Contains(environment.Id.ToDeploymentEnvironmentId()))
                {
                    throw new DeploymentCreationFailedException($"Runbook cannot be executed for environment {environment.Id}. Please check your runbook Environment settings", appendRemedy: true);
                }

                break;

            case RunbookEnvironmentScope.FromProjectLifecycles:
                var project = userScopedOctopusExecutor.LoadRequired<Project>(runbook.ProjectId.Value);
                var validEnvironmentsForThisProject = await lifecycleService.GetEnvironmentsForChannelReferencedLifecycles(project, cancellationToken);
                // Unlike the specified case, this branch compares the environment's own id, with
                // no parent lookup for ephemeral environments.
                if (validEnvironmentsForThisProject.None(lifecycleEnvironment => lifecycleEnvironment.Id == environment.Id))
                {
                    throw new DeploymentCreationFailedException($"Runbook cannot be executed for environment {environment.Id}.  Runbook can only be run for Environments within this Project's Lifecycles", appendRemedy: true);
                }

                break;
        }
    }
}
