/*
 * Deletes a project template, identified by git ref and slug, by sending the bound command to the
 * mediator; the action returns nothing from the mediator's result.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ProjectTemplates
{
    [ExperimentalApi]
    public class DeleteProjectTemplateController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public DeleteProjectTemplateController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpDelete("platformhub/{gitref}/projecttemplates/{slug}")]
        public async Task DeleteProjectTemplate(DeleteProjectTemplateCommand command, CancellationToken cancellationToken)
        {
            // Awaiting the call means any exception the handler throws propagates out of the
            // action instead of being lost.
            await mediator.Do(command, cancellationToken);
        }
    }
}
