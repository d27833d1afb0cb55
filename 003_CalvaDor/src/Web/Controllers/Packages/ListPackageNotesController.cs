/*
 * Returns notes for several packages in one call. The request's PackageIds property is marked for
 * the comma-delimited string binder through nameof. The mediator's note list resource becomes the
 * body.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Packages.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Packages;

public class ListPackageNotesController(IMediator mediator) : SpaceScopedWithDefaultSpaceApiController
{
    [HttpGet("packages/notes")]
    public async Task<Core.Resources.PackageNoteListResource> ListPackageNotes([StringDelimitedByCommaSupportEnabled(nameof(ListPackageNotesRequest.PackageIds))] ListPackageNotesRequest request, CancellationToken cancellationToken)
    {
        // The literal "notes" segment outranks the "packages/{id}" route, so this path is never
        // treated as a package ID.
        var response = await mediator.Request<ListPackageNotesRequest, ListPackageNotesResponse>(request, cancellationToken);
        return response.PackageNotes;
    }
}
