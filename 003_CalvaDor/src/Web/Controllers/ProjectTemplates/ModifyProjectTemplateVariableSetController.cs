/*
 * Writes a project template's variable set at a git ref with a PUT, passing the bound command to
 * the mediator's Do and returning the Variables from the response.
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
public class ModifyProjectTemplateVariableSetController : SystemScopedApiController
{
    readonly IMediator mediator;

    public ModifyProjectTemplateVariableSetController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// This is the same path as the variables GET; the HTTP method picks this action.
    /// </summary>
    [HttpPut("platformhub/{gitRef}/projecttemplates/{templateSlug}/variables")]
    public async Task<ProjectTemplateVariableSetResource> ModifyProjectTemplateVariableSet(ModifyProjectTemplateVariableSetCommand command, CancellationToken cancellationToken)
    {
        var response = await mediator.Do<ModifyProjectTemplateVariableSetCommand, ModifyProjectTemplateVariableSetResponse>(command, cancellationToken);
        // The return type is the same ProjectTemplateVariableSetResource that the sensitive
        // variant uses.
        return response.Variables;
    }
}
