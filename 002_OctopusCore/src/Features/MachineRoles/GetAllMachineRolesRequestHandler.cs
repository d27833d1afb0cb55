/*
 * Lists every deployment environment the store query returns, converts each id to a typed
 * environment id and passes the whole list to the target tag provider, whose result becomes the
 * response unchanged. Nothing is cached, so each request queries both the environment store and
 * the provider.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.MachineRoles.MessageContracts;
using Octopus.Core.Model.Environments;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using Octopus.Core.Extensions;

namespace Octopus.Core.Features.MachineRoles
{
    public class
        GetAllMachineRolesRequestHandler : IHandleRequest<GetAllMachineRolesRequest, GetAllMachineRolesResponse>
    {
        readonly IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentDocumentStore;
        readonly ITargetTagProvider targetTagProvider;

        public GetAllMachineRolesRequestHandler(IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentDocumentStore, ITargetTagProvider targetTagProvider)
        {
            this.deploymentEnvironmentDocumentStore = deploymentEnvironmentDocumentStore;
            this.targetTagProvider = targetTagProvider;
        }

        public async Task<GetAllMachineRolesResponse> Handle(GetAllMachineRolesRequest request,
            CancellationToken cancellationToken)
        {
            // The ids are fully materialised before the provider call. An empty environment store
            // yields an empty list, which is still forwarded to the provider.
            var environmentIdsForSpace = await deploymentEnvironmentDocumentStore.Query()
                .Select(e => e.Id.ToDeploymentEnvironmentId())
                .ToListAsync(cancellationToken);

            var all = await targetTagProvider.GetAllTargetTagsForEnvironments(
                environmentIdsForSpace,
                true,
                cancellationToken);

            return new GetAllMachineRolesResponse(all);
        }
    }
}
