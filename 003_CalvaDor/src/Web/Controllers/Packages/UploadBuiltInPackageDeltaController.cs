/*
 * Accepts a multipart upload of a delta for a package, with the package ID and base version named
 * in the route. The command goes through the mediator's Do path. The result is answered like a
 * full upload: 201 with a location when PackageAdded is set, otherwise 200.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Packages.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Swagger;

namespace CalvaDor.Web.Controllers.Packages;

public class UploadBuiltInPackageDeltaController(IMediator mediator) : SpaceScopedWithDefaultSpaceApiController
{
    [HttpPost("packages/{packageId}/{baseVersion}/delta")]
    [Consumes("multipart/form-data")]
    [OpenApiResponse(typeof(PackageFromBuiltInFeedResource), 201, $"Created {nameof(PackageFromBuiltInFeedResource)} returned")]
    [OpenApiResponse(typeof(PackageFromBuiltInFeedResource), 200, $"{nameof(PackageFromBuiltInFeedResource)} returned")]
    public async Task<ActionResult> UploadBuiltInPackageDelta(UploadBuiltInPackageDeltaCommand command, CancellationToken cancellationToken)
    {
        // The package in the response is the outcome of processing the delta, and it is what both
        // status branches return.
        var response = await mediator.Do<UploadBuiltInPackageDeltaCommand, UploadBuiltInPackageDeltaResponse>(command, cancellationToken);

        // PackageAdded alone decides the status code. Nothing else in the response is inspected.
        if (response.PackageAdded)
        {
            // The new package's Id becomes the route value for the Created location header.
            return CreatedAtRoute(new {response.Package.Id}, response.Package);
        }

        // With PackageAdded false, the package is returned with 200 and no location header.
        return Ok(response.Package);
    }
}
