/*
 * Removes the stored ArgoCD applications that a gateway no longer reports. The handler looks up
 * the gateway by the command's gRPC client ID and throws if there is none. It then selects every
 * application in that gateway's space, owned by that gateway, whose Uid is missing from the
 * command's list, and deletes each one. Finally it logs what it pruned and returns an empty
 * response.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Kubernetes.ArgoCD;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD;
using Serilog;
using ArgoCDGatewayId = CalvaDor.MessageContracts.Features.Kubernetes.ArgoCD.ArgoCDGatewayId;
using PruneStaleArgoCDApplicationsCommand = Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts.PruneStaleArgoCDApplicationsCommand;
using PruneStaleArgoCDApplicationsResponse = Octopus.Core.Features.Kubernetes.ArgoCD.MessageContracts.PruneStaleArgoCDApplicationsResponse;

namespace Octopus.Core.Features.Kubernetes.ArgoCD
{
    public class PruneStaleArgoCDApplicationsCommandHandler(
        IDocumentStore<ArgoCDApplication, ArgoCDApplicationId> applicationStore,
        IReadOnlyDocumentStore<ArgoCDGateway, ArgoCDGatewayId> gatewayStore,
        ILogger logger) :
        IHandleCommand<PruneStaleArgoCDApplicationsCommand, PruneStaleArgoCDApplicationsResponse>
    {
        /// <summary>
        /// Because this field has the same name as the constructor parameter, every query and
        /// removal in Handle uses this AsSystemRunner-wrapped store, not the raw injected one.
        /// </summary>
        readonly IDocumentStore<ArgoCDApplication, ArgoCDApplicationId> applicationStore = applicationStore.AsSystemRunner("ArgoCD applications can only be modified by the system");

        public async Task<PruneStaleArgoCDApplicationsResponse> Handle(PruneStaleArgoCDApplicationsCommand command, CancellationToken cancellationToken)
        {
            // The lookup expects at most one gateway per client ID.
            var gateway = await gatewayStore.Query().SingleOrDefaultAsync(g => g.GrpcClientId == command.GatewayClientId, cancellationToken);

            if (gateway == null)
            {
                throw new EntityNotFoundException("Failed to find ArgoCD Gateway with the specified client ID.").WithEntityType(typeof(ArgoCDGateway));
            }

            // For example, if the command lists A and B and the gateway owns A, B and C, only C is
            // stale. An empty list marks all of the gateway's applications as stale.
            var staleApplications = await applicationStore.Query()
                                                          .Where(app => !command.ApplicationIds.Contains(app.Uid)
                                                                        && app.SpaceId == gateway.SpaceId
                                                                        && app.ArgoCDGatewayId == gateway.Id)
                                                          .ToListAsync(cancellationToken);

            foreach (var staleApplication in staleApplications)
            {
                // Removals are awaited one at a time, in query order.
                await applicationStore.Remove(staleApplication, cancellationToken, true);
            }
            
            // The log line is written even when nothing was pruned, with a count of zero.
            logger.Information("Pruned {ApplicationCount} ArgoCD Applications: {ApplicationNames}",
                staleApplications.Count,
                staleApplications.Select(x => x.Name));

            return new PruneStaleArgoCDApplicationsResponse();
        }
    }
}
