/*
 * Builds deployment previews for one release across one or more environments, optionally split per
 * tenant. Handle rejects an empty environment list, turns the environment and tenant ids into
 * preview requests through CompilePreviewRequests, and passes them to the deployment factory with
 * the injected query executor and principal. MapDeploymentPreviewResources then reshapes each
 * preview into a response item that adds release and work-item counts. With no tenants there is
 * one request per environment; with tenants there must be exactly one environment and there is one
 * request per tenant.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Features.Releases.MessageContracts;
using Octopus.Core.Model.Users;
using Octopus.Core.Orchestration.ServerTasks.Deploy;
using Octopus.Core.Resources;
using Octopus.Core.Model.Exceptions;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Releases
{
    public class GetCreateDeploymentDeploymentPreviewsBffRequestHandler : IHandleRequest<GetCreateDeploymentDeploymentPreviewsBffRequest, GetCreateDeploymentDeploymentPreviewsBffResponse>
    {
        readonly IOctopusQueryExecutor transaction;
        readonly IDeploymentFactory deploymentFactory;
        readonly IOctopusPrincipalInternal principal;

        public GetCreateDeploymentDeploymentPreviewsBffRequestHandler(
            IOctopusQueryExecutor transaction,
            IDeploymentFactory deploymentFactory,
            IOctopusPrincipalInternal principal)
        {
            this.transaction = transaction;
            this.deploymentFactory = deploymentFactory;
            this.principal = principal;
        }

        public async Task<GetCreateDeploymentDeploymentPreviewsBffResponse> Handle(GetCreateDeploymentDeploymentPreviewsBffRequest request, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            
            // This check runs first so an empty environment list gets this message. Otherwise,
            // with tenants present, CompilePreviewRequests would fail with the
            // multiple-environments message instead.
            if (!request.EnvironmentIds.Any())
            {
                throw new DomainException("No environments were supplied.");
            }

            var deploymentPreviewRequests = CompilePreviewRequests(request.EnvironmentIds, request.TenantIds);

            var previews = await deploymentFactory.CreateDeploymentPreviews(
                transaction,
                request.ReleaseId,
                deploymentPreviewRequests,
                request.IncludeDisabledSteps,
                principal,
                cancellationToken);

            return new GetCreateDeploymentDeploymentPreviewsBffResponse(MapDeploymentPreviewResources(previews));
        }

        /// <summary>
        /// Example: environments {E1, E2} with no tenants gives (E1), (E2); environments {E1} with
        /// tenants {T1, T2} gives (E1, T1), (E1, T2); environments {E1, E2} with any tenant throws.
        /// </summary>
        static IReadOnlyList<DeploymentPreviewRequest> CompilePreviewRequests(IReadOnlyCollection<DeploymentEnvironmentId> environmentIds, IReadOnlyCollection<TenantId> tenantIds)
        {
            if (!tenantIds.Any())
            {
                return environmentIds.Select(environmentId => new DeploymentPreviewRequest
                {
                    EnvironmentId = environmentId
                }).ToArray();
            }

            // Reaching this point means at least one tenant was supplied, so any environment count
            // other than one is rejected.
            if (environmentIds.Count != 1 && tenantIds.Count > 0)
            {
                throw new DomainException("Tenant deployment previews are not supported for multiple environments");
            }

            return tenantIds.Select(tenantId => new DeploymentPreviewRequest
            {
                EnvironmentId = environmentIds.Single(),
                TenantId = tenantId
            }).ToArray();
        }

        /// <summary>
        /// ReleaseCount is the number of entries in Changes, and WorkItemsCount sums work items
        /// across them. For example, two changes with 2 and 3 work items give ReleaseCount 2 and
        /// WorkItemsCount 5.
        /// </summary>
        static GetCreateDeploymentDeploymentPreviewsBffResponse.GetBffDeploymentPreview[] MapDeploymentPreviewResources(IEnumerable<DeploymentPreviewResource> deploymentPreviews)
        {
            return deploymentPreviews.Select(x => new GetCreateDeploymentDeploymentPreviewsBffResponse.GetBffDeploymentPreview(x.ChangesMarkdown, x.StepsToExecute, x.Form)
            {
                ReleaseCount = x.Changes.Count,
                WorkItemsCount = x.Changes.Sum(r => r.WorkItems.Count),
                UseGuidedFailureModeByDefault = x.UseGuidedFailureModeByDefault
            }).ToArray();
        }
    }
}
