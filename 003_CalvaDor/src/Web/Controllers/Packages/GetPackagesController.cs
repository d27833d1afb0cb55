/*
 * Lists packages in the feed named by the route. The V1 request goes to the mediator, and the
 * returned packages are copied into a list before they are returned.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.Packages;

/// <summary>
///     Gets a list of packages.
/// </summary>
public class GetPackagesController(IMediator mediator) : SpaceScopedWithDefaultSpaceApiController
{
    [HttpGet("feeds/{feedId}/packages")]
    public async Task<IReadOnlyList<PackageResource>> GetPackages(GetPackagesRequestV1 request, CancellationToken cancellationToken)
    {
        
        var response = await mediator.Request<GetPackagesRequestV1, GetPackagesResponseV1>(request, cancellationToken);

        // ToList enumerates the sequence once, here, and gives a concrete list that matches the
        // IReadOnlyList return type.
        return response.Packages.ToList();
    }
}
