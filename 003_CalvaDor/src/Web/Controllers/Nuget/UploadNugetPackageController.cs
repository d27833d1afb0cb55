/*
 * Accepts a NuGet package upload sent as multipart form data, on either a space-prefixed route or
 * a route with no space segment. The command goes to the mediator, and the HTTP status is chosen
 * by whether the handler reports that the package was newly added.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using ApiController = CalvaDor.Extensibility.Web.Extensions.ApiController;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Swagger;
using Octopus.Core.Features.Nuget.MessageContracts;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Controllers.Nuget;

public class UploadNugetPackageController : SpaceScopedWithDefaultSpaceApiController
{
    private readonly IMediator mediator;

    public UploadNugetPackageController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// The regex constraint only matches space segments shaped like "Spaces-" followed by digits,
    /// such as "Spaces-12"; any other first segment does not match this route.
    /// </summary>
    [Route("/{spaceId:regex(Spaces-\\d+)}/nuget/packages")]
    [Route("/nuget/packages")]
    [HttpPut]
    [Consumes("multipart/form-data")]
    [OpenApiResponse(typeof(PackageFromBuiltInFeedResource), StatusCodes.Status201Created, "Created PackageFromBuiltInFeedResource returned")]
    [OpenApiResponse(typeof(PackageFromBuiltInFeedResource), StatusCodes.Status200OK, "PackageFromBuiltInFeedResource returned")]
    public async Task<ActionResult> UploadNugetPackage(UploadNugetPackageCommand command, CancellationToken cancellationToken)
    {
        var response = await mediator.Do<UploadNugetPackageCommand, UploadNugetPackageResponse>(command, cancellationToken);
        // PackageAdded true gives 201 with a Location header, and false gives 200. Both return the
        // same resource body.
        if (response.PackageAdded)
        {
            // Url.Content resolves the package's "Self" link against the application's base path,
            // so the Location header points at the new package.
            return Created(Url.Content(response.Package.Links["Self"]), response.Package);
        }
        return Ok(response.Package);
    }

}
