/*
 * Serves GET feeds/{feedId}/packages/notes. It returns the package notes from the mediator's
 * response as a plain string body rather than a resource object.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Packages.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Packages;

public class GetPackageNotesController(IMediator mediator) : SpaceScopedWithDefaultSpaceApiController
{
    [HttpGet("feeds/{feedId}/packages/notes")]
    public async Task<string> GetPackageNotes(GetPackageNotesRequest request, CancellationToken cancellationToken)
    {
        var response = await mediator.Request<GetPackageNotesRequest, GetPackageNotesResponse>(request, cancellationToken);

        return response.PackageNotes;
    }
}
