/*
 * Returns the distinct action types of the resolved, enabled actions in a snapshotted deployment
 * process, loaded by id from the database-backed store. The lookup runs only before a fixed
 * cutoff. After the cutoff, or when no process exists for the id, the response carries an empty
 * array.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac.Features.Indexed;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Deployments.MessageContracts;
using Octopus.Core.Features.Projects;
using Octopus.Core.Features.Projects.Releases.Deployments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace Octopus.Core.Features.Deployments
{
    public class GetDeploymentProcessActionTypesBffRequestHandler : IHandleRequest<GetDeploymentProcessActionTypesBffRequest, GetDeploymentProcessActionTypesBffResponse>
    {
        private readonly IReadOnlyDocumentStore<Model.Projects.Deployment, DeploymentId> deploymentStore;
        private readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> snapshotDeploymentProcessDocumentStore;

        public GetDeploymentProcessActionTypesBffRequestHandler(IReadOnlyDocumentStore<Model.Projects.Deployment, DeploymentId> deploymentStore,
            IIndex<string, IDocumentStore<DeploymentProcess, DeploymentProcessIdentifier>> snapshotDeploymentProcessDocumentStore)
        {
            this.deploymentStore = deploymentStore;
            // Picks the store registered under the key "Database" from Autofac's keyed index; the
            // index is read once, at construction.
            this.snapshotDeploymentProcessDocumentStore = snapshotDeploymentProcessDocumentStore["Database"];
        }
        
        public async Task<GetDeploymentProcessActionTypesBffResponse> Handle(GetDeploymentProcessActionTypesBffRequest request, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
#pragma warning disable CS0618
            var removeBefore = new DateTime(2033, 3, 1);
#pragma warning restore CS0618
            if (DateTime.Today < removeBefore)
            {
                // Wraps the raw id from the request in the database identifier type that the store
                // is keyed by.
                var deploymentProcessId = new DeploymentProcessDatabaseId(request.DeploymentProcessId);
                var snapshotDeploymentProcess = await snapshotDeploymentProcessDocumentStore.GetOrNullAsync(deploymentProcessId, cancellationToken);

                if (snapshotDeploymentProcess != null)
                {
                    // Distinct drops repeats, so three actions sharing one type plus one action of
                    // another type yield two entries.
                    return new GetDeploymentProcessActionTypesBffResponse(snapshotDeploymentProcess.GetAllResolvedEnabledActions().Select(a => a.ActionType).Distinct().ToArray());
                }
            }

            return new GetDeploymentProcessActionTypesBffResponse([]);
        }
    }
}
