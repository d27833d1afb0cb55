/*
 * Looks up deployment targets by a list of requested names and maps the ones found to machine
 * resources. It also reports, separately, every requested name that no loaded target matches. The
 * store query filters by name first, and the not-found check then runs in memory over what came
 * back.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Mapping.Mappings.DeploymentTargetMappings;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Machines;

namespace Octopus.Core.Features.Machines
{
    public class GetMachinesByNamesRequestHandler : IHandleRequest<GetMachinesByNamesRequest, GetMachinesByNamesResponse>
    {
        private readonly IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargets;
        private readonly ICreateMachineResourceFromDeploymentTarget resourceCreator;

        public GetMachinesByNamesRequestHandler(IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargets, ICreateMachineResourceFromDeploymentTarget resourceCreator)
        {
            this.deploymentTargets = deploymentTargets;
            this.resourceCreator = resourceCreator;
        }

        public async Task<GetMachinesByNamesResponse> Handle(GetMachinesByNamesRequest request, CancellationToken cancellationToken)
        {
            // The names filter runs in the store query, so only the targets it returns are
            // considered below.
            var targets = await deploymentTargets.Query().Where(t => request.Names.Contains(t.Name)).ToArrayAsync(cancellationToken);
            // A requested name counts as found if any loaded target has that name ignoring case.
            // For example, a request of ["web", "db"] that loads only "Web" leaves ["db"].
            // Duplicate requested names stay duplicated in the result.
            var notFoundNames = request.Names.Where(x => !targets.Any(t => string.Equals(t.Name, x, StringComparison.OrdinalIgnoreCase)))
                                            .ToArray();
            var notFoundResourceNames = notFoundNames.Select(x => new NotFoundName(x))
                                            .ToArray();

            // Only the loaded targets are converted to resources; the not-found names go into the
            // response alongside them, not inside them.
            var resources = await resourceCreator.CreateMany(targets, cancellationToken);
            return new GetMachinesByNamesResponse(resources, notFoundResourceNames);
        }
    }
}
