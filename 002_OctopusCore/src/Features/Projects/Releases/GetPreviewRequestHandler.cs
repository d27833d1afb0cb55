/*
 * Builds a deployment preview for a release in a given environment and tenant, and returns it
 * wrapped in a response. The release, environment and tenant ids come from the request. They are
 * passed to the deployment factory together with the shared query executor and the current
 * principal. All the preview-building work happens inside the factory, so this handler only
 * gathers arguments.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Users;
using Octopus.Core.Orchestration.ServerTasks.Deploy;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Releases;

namespace Octopus.Core.Features.Projects.Releases
{
    internal class GetPreviewRequestHandler : IHandleRequest<GetPreviewRequest, GetPreviewResponse>
    {
        private readonly IDeploymentFactory deploymentFactory;
        private readonly IOctopusQueryExecutor queryExecutor;
        /// <summary>
        /// The principal is injected once and handed to the factory on every call, so the preview
        /// is built for whoever is signed in.
        /// </summary>
        private readonly IOctopusPrincipalInternal octopusPrincipalInternal;

        public GetPreviewRequestHandler(
            IDeploymentFactory deploymentFactory,
            IOctopusQueryExecutor queryExecutor,
            IOctopusPrincipalInternal octopusPrincipalInternal
        )
        {
            this.deploymentFactory = deploymentFactory;
            this.queryExecutor = queryExecutor;
            this.octopusPrincipalInternal = octopusPrincipalInternal;
        }

        public async Task<GetPreviewResponse> Handle(
            GetPreviewRequest request,
            CancellationToken cancellationToken
        )
        {
            await Task.CompletedTask;
            // IncludeDisabledSteps is nullable, and GetValueOrDefault turns an omitted flag into
            // false before it reaches the factory.
            var result = new GetPreviewResponse(await deploymentFactory.CreateDeploymentPreview(
                                                    queryExecutor,
                                                    request.ReleaseId,
                                                    request.DeploymentEnvironmentId,
                                                    request.TenantId,
                                                    request.IncludeDisabledSteps.GetValueOrDefault(),
                                                    octopusPrincipalInternal, cancellationToken));
            return result;
        }
    }
}
