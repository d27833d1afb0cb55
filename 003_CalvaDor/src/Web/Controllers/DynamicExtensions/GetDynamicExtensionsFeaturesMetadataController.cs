/*
 * Returns dynamic extension feature metadata on GET dynamic-extensions/features/metadata by
 * unwrapping the Resource from the mediator's Request response. AllowAnonymous lets callers reach
 * it without authenticating. The class derives from SystemScopedApiController rather than a
 * space-scoped base.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.DynamicExtensions;
using Octopus.Core.Features.DynamicExtensions.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.DynamicExtensions;

[AllowAnonymous]
public class GetDynamicExtensionsFeaturesMetadataController(IMediator mediator) : SystemScopedApiController
{
    [HttpGet("dynamic-extensions/features/metadata")]
    public async Task<DynamicExtensionsFeaturesMetadataResource> GetDynamicExtensionsFeaturesMetadata(GetDynamicExtensionsFeaturesMetadataRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetDynamicExtensionsFeaturesMetadataRequest, GetDynamicExtensionsFeaturesMetadataResponse>(request, cancellationToken);
        return response.Resource;
    }
}
