/*
 * Reads deployments, deployment environments, tenants, projects, releases and server tasks for the
 * Jira Service Desk integration by sending requests through the mediator. Each method runs its
 * request inside unitOfWorkExecutor.Execute. That call supplies the lambda's mediator, plus a
 * query executor for projects, and a token, and it is given the calling method's name through
 * nameof. Each method returns only the resource taken from the mediator's response, never the
 * response itself. Apart from the executor the class keeps no state.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Environments.MessageContracts;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.JiraIntegration.API;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;

namespace CalvaDor.Extensibility.ApiImplementations
{
    public class JiraServiceDeskApiService : IJiraServiceDeskApiService, IExtensionApiImplementation
    {
        /// <summary>
        /// Sole dependency; every lookup below goes through it, so none of them runs its request
        /// outside a unit of work.
        /// </summary>
        readonly IUnitOfWorkExecutor unitOfWorkExecutor;

        public JiraServiceDeskApiService(IUnitOfWorkExecutor unitOfWorkExecutor)
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }

        /// <summary>
        /// Only the deployment id is needed here; unlike the environment, tenant and release
        /// lookups, no space id is passed.
        /// </summary>
        public async Task<DeploymentResource> GetDeployment(DeploymentId deploymentId,
            CancellationToken cancellationToken)
        {
            return await unitOfWorkExecutor.Execute(async (IMediator mediator, CancellationToken token) =>
                (await mediator.Request(new GetDeploymentRequest(deploymentId), token)).Deployment, cancellationToken, nameof(GetDeployment));
        }

        /// <summary>
        /// Unlike the other methods, the lambda returns the whole response and .Environment is read
        /// after Execute has finished.
        /// </summary>
        public async Task<BaseEnvironmentV2Resource> GetDeploymentEnvironment(SpaceId spaceId, DeploymentEnvironmentId deploymentEnvironmentId, CancellationToken cancellationToken)
        {
            return (await unitOfWorkExecutor.Execute(async (IMediator mediator, CancellationToken token) =>
                (await mediator.Request(new GetDeploymentEnvironmentRequestV2(spaceId, deploymentEnvironmentId), token)), cancellationToken,nameof(GetDeploymentEnvironment)))
                .Environment;
        }

        public async Task<TenantResource> GetTenant(SpaceId spaceId, TenantId tenantId,
            CancellationToken cancellationToken)
        {
            return await unitOfWorkExecutor.Execute(async (IMediator mediator, CancellationToken token) =>
                (await mediator.Request(new GetTenantByIdRequest(tenantId, spaceId), token)).Resource, cancellationToken, nameof(GetTenant));
        }

        /// <summary>
        /// Callers pass only a project id, so this lookup makes two reads in one unit of work:
        /// first the project's space, then the project itself.
        /// </summary>
        public async Task<ProjectResource> GetProject(ProjectId projectId,
            CancellationToken cancellationToken)
        {
            return await unitOfWorkExecutor.Execute(async (IMediator mediator, IOctopusQueryExecutor queryExecutor, CancellationToken token) =>
            {
                // The request is space scoped, so the project's own space is read first.
                var spaceId = await queryExecutor.ForAllSpacePartitions().Query<Project>().Where(p => p.Id == projectId.Value).Select(p => p.SpaceId).FirstAsync(token);
                // The spaceId read above pairs with the same projectId to build the space-scoped
                // request.
                return (await mediator.Request(new GetProjectRequest(spaceId, projectId), token)).Resource;
            }, cancellationToken, nameof(GetProject));
        }

        /// <summary>
        /// The caller must supply the space id along with the release id; both go into
        /// GetReleaseByIdRequest.
        /// </summary>
        public async Task<ReleaseResource> GetRelease(SpaceId spaceId, ReleaseId releaseId,
            CancellationToken cancellationToken)
        {
            return await unitOfWorkExecutor.Execute(async (IMediator mediator, CancellationToken token) =>
                (await mediator.Request(new GetReleaseByIdRequest(spaceId, releaseId), token)).Release, cancellationToken, nameof(GetRelease));
        }

        /// <summary>
        /// Like GetDeployment, this needs only the task id and returns the Task member of the
        /// response.
        /// </summary>
        public async Task<TaskResource> GetServerTask(ServerTaskId serverTaskId,
            CancellationToken cancellationToken)
        {
            return await unitOfWorkExecutor.Execute(async (IMediator mediator, CancellationToken token) =>
                (await mediator.Request(new GetServerTaskRequest(serverTaskId), token)).Task, cancellationToken, nameof(GetServerTask));
        }
    }
}
