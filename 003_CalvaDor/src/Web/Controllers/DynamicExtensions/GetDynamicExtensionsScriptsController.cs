/*
 * Serves GET dynamic-extensions/scripts by sending the request through the mediator's Request call
 * and returning only its Resource. AllowAnonymous keeps authorization requirements from blocking
 * it, and ApiExplorerSettings leaves it out of the generated API description.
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

[ApiExplorerSettings(IgnoreApi = true)]
[AllowAnonymous]
public class GetDynamicExtensionsScriptsController(IMediator mediator) : SystemScopedApiController
{
    [HttpGet("dynamic-extensions/scripts")]
    public async Task<DynamicExtensionsScriptsResource> GetDynamicExtensionsScripts(GetDynamicExtensionsScriptsRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetDynamicExtensionsScriptsRequest, GetDynamicExtensionsScriptsResponse>(request, cancellationToken);
        return response.Resource;
    }
}
