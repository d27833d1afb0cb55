/*
 * Offers two DELETE routes for a package, and both dispatch the same command through the mediator.
 * The legacy route discards the response, so it answers with no body. The "/v1" route returns the
 * delete response to the caller.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Packages.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Packages;

public class DeletePackageController(IMediator mediator) : SpaceScopedWithDefaultSpaceApiController
{
    [HttpDelete("packages/{id}")]    
    public async Task DeletePackage_Legacy(DeletePackageCommand command, CancellationToken cancellationToken)
        => await mediator.Do<DeletePackageCommand, DeletePackageResponse>(command, cancellationToken);
    
    [HttpDelete("packages/{id}/v1")]    
    public async Task<DeletePackageResponse> DeletePackage(DeletePackageCommand command, CancellationToken cancellationToken)
        => await mediator.Do<DeletePackageCommand, DeletePackageResponse>(command, cancellationToken);
}
