/*
 * Returns the list of event document types for a GET, fetched through the mediator. Only the
 * DocumentTypeResources list is sent, not the whole response.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Events.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Events
{
    public class GetEventDocumentTypesController : MixedScopedApiController
    {
        readonly IMediator mediator;

        public GetEventDocumentTypesController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// AllowAnonymous lets requests without an authenticated user reach this action, overriding
        /// authorization requirements from the controller or its base.
        /// </summary>
        [AllowAnonymous]
        [HttpGet("events/documenttypes")]
        public async Task<List<DocumentTypeResource>> GetEventDocumentTypes(GetEventDocumentTypesRequest request, CancellationToken cancellationToken)
        {
            var result = await mediator.Request(request, cancellationToken);
            return result.DocumentTypeResources;
        }
    }
}
