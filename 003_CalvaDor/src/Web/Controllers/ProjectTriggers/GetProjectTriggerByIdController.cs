/*
 * Reads a single project trigger through the mediator, with one action for the flat route and one
 * for the project-nested route. Each action sends its own request type and unwraps the
 * ProjectTriggerResource from the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProjectTriggers.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ProjectTriggers
{
    public class GetProjectTriggerByIdController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetProjectTriggerByIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("projecttriggers/{id}")]
        public async Task<Core.Resources.ProjectTriggerResource> GetProjectTriggerById(GetProjectTriggerByIdRequest request, CancellationToken cancellationToken)
        {
            var result = await mediator.Request(request, cancellationToken);
            return result.ProjectTriggerResource;
        }

        /// <summary>
        /// The nested route uses a separate request type that carries both projectId and id, while
        /// the flat route above sends only id.
        /// </summary>
        [HttpGet("projects/{projectId}/triggers/{id}")]
        public async Task<Core.Resources.ProjectTriggerResource> GetProjectTriggerByProjectIdAndTriggerId(GetProjectTriggerByProjectIdAndTriggerIdRequest request, CancellationToken cancellationToken)
        {
            var result = await mediator.Request(request, cancellationToken);
            return result.ProjectTriggerResource;
        }
    }
}
