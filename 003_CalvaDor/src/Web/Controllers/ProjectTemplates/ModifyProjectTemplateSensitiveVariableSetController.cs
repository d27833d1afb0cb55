/*
 * Writes a project template's sensitive variable set: a PUT command runs through the mediator's
 * Do, and the Variables from its response are returned.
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
public class ModifyProjectTemplateSensitiveVariableSetController : SystemScopedApiController
{
    readonly IMediator mediator;

    public ModifyProjectTemplateSensitiveVariableSetController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// Like the sensitive GET, this route has no {gitRef}, whereas the non-sensitive variables PUT
    /// carries one.
    /// </summary>
    [HttpPut("platformhub/projecttemplates/{templateSlug}/variables/sensitive")]
    public async Task<ProjectTemplateVariableSetResource> ModifyProjectTemplateSensitiveVariableSet(ModifyProjectTemplateSensitiveVariableSetCommand command, CancellationToken cancellationToken)
    {
        var response = await mediator.Do<ModifyProjectTemplateSensitiveVariableSetCommand, ModifyProjectTemplateSensitiveVariableSetResponse>(command, cancellationToken);
        // The result is declared non-nullable, unlike the sensitive GET, which may return null.
        return response.Variables;
    }
}
