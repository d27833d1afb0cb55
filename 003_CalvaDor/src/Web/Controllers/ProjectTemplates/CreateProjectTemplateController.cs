/*
 * Creates a project template under a git ref by sending the bound command to the mediator and
 * returning the resource it produces as a created result.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProjectTemplates;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ProjectTemplates
{
    [ExperimentalApi]
    public class CreateProjectTemplateController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public CreateProjectTemplateController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The gitRef route value reaches the handler only inside the bound command, because the
        /// action takes no separate route parameters.
        /// </summary>
        [HttpPost("platformhub/{gitRef}/projecttemplates")]
        public async Task<CreatedResult<ProjectTemplateResource>> CreateProjectTemplate(CreateProjectTemplateCommand command, CancellationToken cancellationToken)
        {
            var result = await mediator.Do(command, cancellationToken);
             return new CreatedResult<ProjectTemplateResource>("", result.Resource);
        }
    }
}
