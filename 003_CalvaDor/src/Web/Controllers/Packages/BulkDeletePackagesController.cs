/*
 * Exposes two HTTP DELETE routes that hand the same bulk package delete command to the mediator.
 * They differ only in how the command is bound and in what comes back to the caller. The
 * unversioned route drops the mediator's result, while the versioned route returns it.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Packages.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Packages;

public class BulkDeletePackagesController : SpaceScopedWithDefaultSpaceApiController
{
    readonly IMediator mediator;

    public BulkDeletePackagesController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// Two binding attributes both target the command's Ids member on this route. The mediator's
    /// result is awaited but not returned, so the response carries no object.
    /// </summary>
    [HttpDelete("packages/bulk")]
    public async Task BulkDeletePackages_Legacy(
        [PreservePlusSignInQueryStringParameterValues(nameof(BulkDeletePackagesCommand.Ids))]
        [StringDelimitedByCommaSupportEnabled(nameof(BulkDeletePackagesCommand.Ids))]
        BulkDeletePackagesCommand command,
        CancellationToken cancellationToken)
    {
        await mediator.Do(command, cancellationToken);
    }

    /// <summary>
    /// Uses default binding for the command and returns the mediator's BulkDeletePackagesResponse
    /// as the body.
    /// </summary>
    [HttpDelete("packages/bulk/v1")]
    public async Task<BulkDeletePackagesResponse> BulkDeletePackages(BulkDeletePackagesCommand command, CancellationToken cancellationToken)
    {
        return await mediator.Do(command, cancellationToken);
    }
}
