/*
 * Serves the older get-by-id-with-project-id requests for both database and Git storage. Each
 * Handle forwards to the matching V2 request through the mediator, and the Git one also passes its
 * GitRef along. It then converts the V2 steps to DeploymentStepResource and copies them, with the
 * metadata, into the older RunbookProcessResource. Unlike the plain get-by-id handler, this class
 * leaves the V2 process's step list as it was returned.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Features.RunbookProcesses.Mapping;
using Octopus.Core.Features.RunbookProcesses.MessageContracts;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookProcesses;
using RunbookProcessResource = Octopus.Core.Features.Runbooks.MessageContracts.RunbookProcessResource;

namespace Octopus.Core.Features.RunbookProcesses
{
    /// <summary>
    /// One class handles both request types. The mediator picks the Handle overload by request
    /// type, and each overload sends its V2 request back through that same mediator.
    /// </summary>
    public class GetRunbookProcessByIdWithProjectIdRequestHandler(IMediator mediator) :
        IHandleRequest<GetRunbookProcessByIdWithProjectIdInDatabaseRequest, GetRunbookProcessByIdWithProjectIdInDatabaseResponse>,
        IHandleRequest<GetRunbookProcessByIdWithProjectIdInGitRequest, GetRunbookProcessByIdWithProjectIdInGitResponse>
    {
        public async Task<GetRunbookProcessByIdWithProjectIdInDatabaseResponse> Handle(GetRunbookProcessByIdWithProjectIdInDatabaseRequest request, CancellationToken cancellationToken)
        {
            var getRunbookProcessByIdWithProjectIdInDatabaseRequest = new GetRunbookProcessByIdWithProjectIdInDatabaseRequestV2(request.Id, request.ProjectId, request.SpaceId);
            var response = await mediator.Request(getRunbookProcessByIdWithProjectIdInDatabaseRequest, cancellationToken);
            var runbookProcess = response.RunbookProcess;

            // Process template usage steps are mapped through ProcessStepMapper and all others are
            // cast, so a step that is neither throws InvalidCastException. ToList fixes the
            // converted list before it is copied.
            var steps = runbookProcess.Steps.Select(step => step is ProcessTemplateUsageResource processTemplateStep ?
                                                                ProcessStepMapper.MapProcessTemplateUsageResourceToDeploymentStepResource(processTemplateStep) :
                                                                (DeploymentStepResource)step).ToList();

            // Metadata is copied field by field; Steps is left out of the initializer and filled
            // by the loop below.
            var result = new RunbookProcessResource
            {
                Id = runbookProcess.Id,
                SpaceId = runbookProcess.SpaceId,
                ProjectId = runbookProcess.ProjectId,
                RunbookId = runbookProcess.RunbookId,
                Version = runbookProcess.Version,
                LastSnapshotId = runbookProcess.LastSnapshotId,
                Links = runbookProcess.Links,
                LastModifiedOn = runbookProcess.LastModifiedOn,
                LastModifiedBy = runbookProcess.LastModifiedBy
            };

            // Adding the steps one by one keeps the order they had in the V2 process.
            foreach (DeploymentStepResource step in steps)
            {
                result.Steps.Add(step);
            }

            return new GetRunbookProcessByIdWithProjectIdInDatabaseResponse(result);
        }

        /// <summary>
        /// This is the Git variant of the same conversion. It differs only in its request and
        /// response types and in passing GitRef on.
        /// </summary>
        public async Task<GetRunbookProcessByIdWithProjectIdInGitResponse> Handle(GetRunbookProcessByIdWithProjectIdInGitRequest request, CancellationToken cancellationToken)
        {
            // GitRef is handed over as given, together with the id, project and space; any
            // resolving happens in whatever handles the V2 request.
            var getRunbookProcessByIdWithProjectIdInGitRequest = new GetRunbookProcessByIdWithProjectIdInGitRequestV2(request.Id, request.ProjectId, request.SpaceId, request.GitRef);
            var response = await mediator.Request(getRunbookProcessByIdWithProjectIdInGitRequest, cancellationToken);
            var runbookProcess = response.RunbookProcess;

            // This is the same conversion as the database path: template usages are mapped and
            // other steps are cast to DeploymentStepResource.
            var steps = runbookProcess.Steps.Select(step => step is ProcessTemplateUsageResource processTemplateStep ?
                                                                ProcessStepMapper.MapProcessTemplateUsageResourceToDeploymentStepResource(processTemplateStep) :
                                                                (DeploymentStepResource)step).ToList();

            var result = new RunbookProcessResource
            {
                Id = runbookProcess.Id,
                SpaceId = runbookProcess.SpaceId,
                ProjectId = runbookProcess.ProjectId,
                RunbookId = runbookProcess.RunbookId,
                Version = runbookProcess.Version,
                LastSnapshotId = runbookProcess.LastSnapshotId,
                Links = runbookProcess.Links,
                LastModifiedOn = runbookProcess.LastModifiedOn,
                LastModifiedBy = runbookProcess.LastModifiedBy
            };

            foreach (DeploymentStepResource step in steps)
            {
                result.Steps.Add(step);
            }

            return new GetRunbookProcessByIdWithProjectIdInGitResponse(result);
        }
    }
}
