/*
 * Writes a project template's parameter set at a git ref: a PUT command goes through the
 * mediator's Do, and the Parameters from its response are returned.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using Octopus.Core.Resources.ProjectTemplates;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ProjectTemplates;

[ExperimentalApi]
public class ModifyProjectTemplateParameterSetController : SystemScopedApiController
{
    readonly IMediator mediator;

    public ModifyProjectTemplateParameterSetController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// Shares its path, including the templateSlug segment name, with the parameter GET route; the
    /// HTTP method alone selects this action.
    /// </summary>
    [HttpPut("platformhub/{gitRef}/projecttemplates/{templateSlug}/parameters")]
    public async Task<ProjectTemplateParameterSetResource> ModifyProjectTemplateParameterSet(ModifyProjectTemplateParameterSetCommand command, CancellationToken cancellationToken)
    {
        var response = await mediator.Do<ModifyProjectTemplateParameterSetCommand, ModifyProjectTemplateParameterSetResponse>(command, cancellationToken);
        // The result is declared non-nullable here, while the matching GET returns a nullable
        // parameter set.
        return response.Parameters;
    }
}
