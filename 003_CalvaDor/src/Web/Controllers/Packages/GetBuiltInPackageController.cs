/*
 * Returns one package from the built-in feed by ID. The bound request goes to the mediator as a
 * read, and only the PackageResource in its response is sent back.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Packages.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.Packages;

public class GetBuiltInPackageController(IMediator mediator) : SpaceScopedWithDefaultSpaceApiController
{
    [HttpGet("packages/{id}")]
    public async Task<PackageResource> GetBuiltInPackage(GetBuiltInPackageRequest request, CancellationToken cancellationToken)
    {
        // A GET to packages/notes does not land here, because that literal route outranks {id}.
        var response = await mediator.Request<GetBuiltInPackageRequest, GetBuiltInPackageResponse>(request, cancellationToken);

        return response.Resource;
    }
}
