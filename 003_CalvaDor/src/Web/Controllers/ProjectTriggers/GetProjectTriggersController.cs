/*
 * Lists project triggers across the space as a resource collection by passing the bound request to
 * the mediator and returning only its ProjectTriggers.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProjectTriggers.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.ProjectTriggers
{
    public class GetProjectTriggersController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetProjectTriggersController(IMediator mediator)
        {
            this.mediator = mediator;
        }


        /// <summary>
        /// The binder attribute names Runbooks through nameof, so renaming that request property
        /// keeps the binding setting attached to it; the attribute's name indicates comma-delimited
        /// input for that property.
        /// </summary>
        [HttpGet("projecttriggers")]
        public async Task<ResourceCollection<Core.Resources.ProjectTriggerResource>> GetProjectTriggers([StringDelimitedByCommaSupportEnabled(nameof(GetProjectTriggersRequest.Runbooks))]GetProjectTriggersRequest request, CancellationToken cancellationToken)
        {
            var result = await mediator.Request(request, cancellationToken);
            return result.ProjectTriggers;
        }
    }
}
