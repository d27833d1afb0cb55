/*
 * Lists packages in the built-in feed of the current space, or of the default space. The bound
 * request goes to the mediator, and the ResourceCollection from the response is returned as the
 * body.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Packages.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.Packages;

public class GetBuiltInPackagesController(IMediator mediator) : SpaceScopedWithDefaultSpaceApiController
{
    [HttpGet("packages")]
    public async Task<ResourceCollection<PackageFromBuiltInFeedResource>> GetBuiltInPackages(GetBuiltInPackagesRequest request, CancellationToken cancellationToken)
    {
        // Only the Packages collection is returned; the rest of the response object is dropped.
        var response = await mediator.Request<GetBuiltInPackagesRequest, GetBuiltInPackagesResponse>(request, cancellationToken);

        return response.Packages;
    }
}
