/*
 * Passes a project's ID and the requested release history count to the progression controller,
 * then wraps the returned release progression in the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Progression;
using Octopus.Core.Features.Progression.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Projects;

public class GetProjectProgressionRequestHandler : IHandleRequest<GetProjectProgressionRequest, GetProjectProgressionResponse>
{
    readonly ProgressionViewActionController controller;

    public GetProjectProgressionRequestHandler(ProgressionViewActionController controller)
    {
        this.controller = controller;
    }

    public async Task<GetProjectProgressionResponse> Handle(GetProjectProgressionRequest request, CancellationToken cancellationToken)
    {
        // The history count comes after the cancellation token, matching the controller method's
        // parameter order.
        var resources = await controller.GetReleaseProgression(request.ProjectId, cancellationToken, request.ReleaseHistoryCount);
        return new GetProjectProgressionResponse(resources);
    }
}
