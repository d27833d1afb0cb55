/*
 * Returns the delta signature for one version of a built-in package. The route carries both the
 * package ID and the version. A mediator read produces the response, and only its
 * PackageSignatureResource is returned.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Packages.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Packages;

public class GetBuiltInPackageDeltaSignatureController(IMediator mediator) : SpaceScopedWithDefaultSpaceApiController
{
    [HttpGet("packages/{packageId}/{version}/delta-signature")]
    public async Task<Octopus.Core.Resources.PackageSignatureResource> GetBuiltInPackageDeltaSignature(GetBuiltInPackageDeltaSignatureRequest request,
        CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetBuiltInPackageDeltaSignatureRequest, GetBuiltInPackageDeltaSignatureResponse>(request, cancellationToken);

        return response.PackageSignatureResource;
    }
}
