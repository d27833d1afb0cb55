/*
 * Updates a project template with a PUT. The bound command runs through the mediator's Do call,
 * which this and the other modify controllers use in place of Request, and the updated Resource
 * from the response is returned.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProjectTemplates;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ProjectTemplates;

[ExperimentalApi]
public class ModifyProjectTemplateController : SystemScopedApiController
{
    readonly IMediator mediator;

    public ModifyProjectTemplateController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// This route has no {gitRef}, while the GET for the same template carries one.
    /// </summary>
    [HttpPut("platformhub/projecttemplates/{slug}")]
    public async Task<ProjectTemplateResource> ModifyProjectTemplate(ModifyProjectTemplateCommand command, CancellationToken cancellationToken)
    {
        var response = await mediator.Do<ModifyProjectTemplateCommand, ModifyProjectTemplateResponse>(command, cancellationToken);
        return response.Resource;
    }
}
