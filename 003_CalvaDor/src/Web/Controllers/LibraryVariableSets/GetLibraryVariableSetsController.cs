/*
 * Lists library variable sets on a GET to libraryvariablesets and returns the ResourceCollection
 * held in the LibraryVariableSets member of the mediator response.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.LibraryVariableSets.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.LibraryVariableSets;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.LibraryVariableSets
{
    public class GetLibraryVariableSetsController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;
        public GetLibraryVariableSetsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The binder attribute receives the request's Ids property name, the same setup the legacy
        /// all route uses, so the Ids value is bound through the same attribute on both routes.
        /// </summary>
        [HttpGet("libraryvariablesets")]
        public async Task<ResourceCollection<LibraryVariableSetResource>> GetLibraryVariableSets([StringDelimitedByCommaSupportEnabled(nameof(GetLibraryVariableSetsRequest.Ids))] GetLibraryVariableSetsRequest request, CancellationToken cancellationToken)
        {
            return (await mediator.Request<GetLibraryVariableSetsRequest, GetLibraryVariableSetsResponse>(request, cancellationToken)).LibraryVariableSets;
        }
    }
}
