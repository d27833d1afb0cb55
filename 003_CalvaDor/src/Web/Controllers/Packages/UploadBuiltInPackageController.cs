/*
 * Accepts a multipart form upload of a package into the built-in feed and runs it through the
 * mediator's Do path. The status code follows the outcome: 201 with a location when the package
 * was added, otherwise 200 with the package.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Packages.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Swagger;

namespace CalvaDor.Web.Controllers.Packages;

public class UploadBuiltInPackageController(IMediator mediator) : SpaceScopedWithDefaultSpaceApiController
{
    /// <summary>
    /// The two OpenApiResponse attributes record both outcomes for the API description, since the
    /// ActionResult return type names no body type.
    /// </summary>
    [HttpPost("packages/raw")]
    [Consumes("multipart/form-data")]
    [OpenApiResponse(typeof(PackageFromBuiltInFeedResource), 201, $"Created {nameof(PackageFromBuiltInFeedResource)} returned")]
    [OpenApiResponse(typeof(PackageFromBuiltInFeedResource), 200, $"{nameof(PackageFromBuiltInFeedResource)} returned")]
    public async Task<ActionResult> UploadBuiltInPackage(UploadBuiltInPackageCommand command, CancellationToken cancellationToken)
    {
        var response = await mediator.Do<UploadBuiltInPackageCommand, UploadBuiltInPackageResponse>(command, cancellationToken);

        if (response.PackageAdded)
        {
            // The anonymous object supplies the package Id as the route value used to build the
            // Created location.
            return CreatedAtRoute(new {response.Package.Id}, response.Package);
        }

        // When PackageAdded is false, the response still carries a package. It is returned with
        // 200 and no location.
        return Ok(response.Package);
    }
}
