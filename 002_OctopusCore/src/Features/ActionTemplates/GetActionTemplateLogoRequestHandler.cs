using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ActionTemplates.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ActionTemplates;

/// <summary>
/// Version 1 of the logo request, served entirely by the V2 handler.
/// </summary>
public class GetActionTemplateLogoRequestHandler : IHandleRequest<GetActionTemplateLogoRequest, GetActionTemplateLogoResponse>
{
    readonly IMediator mediator;

    public GetActionTemplateLogoRequestHandler(IMediator mediator)
    {
        this.mediator = mediator;
    }

    public async Task<GetActionTemplateLogoResponse> Handle(GetActionTemplateLogoRequest request, CancellationToken cancellationToken)
    {
        // GetActionTemplateLogoRequest contains an "Id" field that supports spaces, but we don't actually do anything with the SpaceId other than pass it along to the V2 request.
        // So we're just going to shim the v1 request to use the v2 implementation.
        var result = await mediator.Request<GetActionTemplateLogoRequestV2, GetActionTemplateLogoResponseV2>(new GetActionTemplateLogoRequestV2(request.Id.Value) { SpaceId = request.SpaceId }, cancellationToken);
        // Only the image stream and content type are carried back to the v1 response.
        return new GetActionTemplateLogoResponse(result.Image, result.ContentType);
    }
}
