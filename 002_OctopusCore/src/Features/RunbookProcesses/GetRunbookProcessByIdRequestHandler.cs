/*
 * Serves the older get-runbook-process-by-id request by forwarding it through the mediator as the
 * V2 request and reshaping the V2 result. Each step becomes a DeploymentStepResource, with process
 * template usages mapped by ProcessStepMapper. The converted list replaces the V2 process's own
 * steps. The metadata fields and those steps are then copied into the older RunbookProcessResource
 * shape.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Features.RunbookProcesses.MessageContracts;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Model.Projects;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using RunbookProcessResource = Octopus.Core.Features.Runbooks.MessageContracts.RunbookProcessResource;

namespace Octopus.Core.Features.RunbookProcesses
{
    public class GetRunbookProcessByIdRequestHandler : IHandleRequest<GetRunbookProcessByIdRequest, GetRunbookProcessByIdResponse>
    {
        readonly IMediator mediator;

        public GetRunbookProcessByIdRequestHandler(IMediator mediator)
        {
            this.mediator = mediator;
        }

        public async Task<GetRunbookProcessByIdResponse> Handle(GetRunbookProcessByIdRequest request, CancellationToken cancellationToken)
        {
            var getRunbookProcessByIdRequest = new GetRunbookProcessByIdRequestV2(request.Id, request.SpaceId);
            var response = await mediator.Request(getRunbookProcessByIdRequest, cancellationToken);
            var runbookProcess = response.RunbookProcess;
            // Process template usage steps are mapped and every other step is cast, so a step that
            // is neither throws InvalidCastException here.
            var steps = runbookProcess.Steps.Select(step => step is ProcessTemplateUsageResource processTemplateStep ?
                                                                ProcessStepMapper.MapProcessTemplateUsageResourceToDeploymentStepResource(processTemplateStep) :
                                                                (DeploymentStepResource)step).ToList();

            // The ToList above must run first. The Select is lazy, so without it the converted
            // steps would be read from this same list after it had been cleared.
            runbookProcess.Steps.Clear();
            runbookProcess.Steps.AddRange(steps);

            // Only the metadata is copied in the initializer; the steps are added one at a time in
            // the loop below.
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

            return new GetRunbookProcessByIdResponse(result);
        }
    }
}
