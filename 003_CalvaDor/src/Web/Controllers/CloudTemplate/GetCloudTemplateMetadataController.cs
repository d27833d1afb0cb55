/*
 * Exposes a POST endpoint that reads cloud template metadata by passing the bound request to the
 * mediator and returning only the Metadata part of its response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.CloudTemplates.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.CloudTemplate;

public class GetCloudTemplateMetadataController : SystemScopedApiController
{
    readonly IMediator mediator;

    public GetCloudTemplateMetadataController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpPost("cloudtemplate/{id}/metadata")]
    public async Task<CloudTemplateMetadata> GetCloudTemplateMetadata(GetCloudTemplateMetadataRequest request, CancellationToken cancellationToken)
    {
        // The cancellation token is passed through, so an aborted HTTP request can stop the
        // handler.
        var response = await mediator.Request(request, cancellationToken);
        return response.Metadata;
    }
}
