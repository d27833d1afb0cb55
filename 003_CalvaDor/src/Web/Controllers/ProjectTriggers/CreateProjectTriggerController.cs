/*
 * Creates a project trigger through the mediator and answers with a created result whose location
 * is the new trigger's Self link.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProjectTriggers.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ProjectTriggers
{
    public class CreateProjectTriggerController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public CreateProjectTriggerController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Both templates reach the same action, and projectId is present only when the nested
        /// project route is used.
        /// </summary>
        [HttpPost("projecttriggers")]
        [HttpPost("projects/{projectId}/triggers")]
        public async Task<CreatedResult<Core.Resources.ProjectTriggerResource>> CreateProjectTrigger(CreateProjectTriggerCommand command, CancellationToken cancellationToken)
        {
            var result = await mediator.Do(command, cancellationToken);
            // Url.Content resolves an app-relative Self link, one starting with ~/, against the
            // application's base path before it becomes the location.
            return this.Created<Core.Resources.ProjectTriggerResource>(Url.Content(result.ProjectTriggerResource.Links["Self"].ToString()), result.ProjectTriggerResource);
        }
    }
}
