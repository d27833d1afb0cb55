/*
 * Updates a templated project's parameter values. It is reached by POST or PUT on either a
 * project-id route or a route that adds a git ref segment. Each action sends its bound command
 * through the mediator's Do and returns only the ParameterValues part of the response, not the
 * parameter definitions that the GET controller also returns.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProjectTemplates.TemplatedProjects.MessageContracts;
using Octopus.Core.Resources.ProjectTemplates.TemplatedProjects;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ProjectTemplates.TemplatedProjects;

[ExperimentalApiAttribute]
public class ModifyTemplatedProjectParameterValuesController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public ModifyTemplatedProjectParameterValuesController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    /// <summary>
    /// Both verb attributes map to this one action on the same path, so POST and PUT behave
    /// identically here.
    /// </summary>
    [HttpPost("projects/{projectId}/template/parameters")]
    [HttpPut("projects/{projectId}/template/parameters")]
    public async Task<TemplatedProjectParameterValuesResource> ModifyTemplatedProjectParameterValuesInDatabase(ModifyTemplatedProjectParameterValuesInDatabaseCommand command,
        CancellationToken cancellationToken)
    {
        var response = await mediator.Do(command, cancellationToken);
        return response.ParameterValues;
    }

    [HttpPost("projects/{projectId}/{gitRef}/template/parameters")]
    [HttpPut("projects/{projectId}/{gitRef}/template/parameters")]
    public async Task<TemplatedProjectParameterValuesResource> ModifyTemplatedProjectParameterValuesInGit(ModifyTemplatedProjectParameterValuesInGitCommand command,
        CancellationToken cancellationToken)
    {
        var response = await mediator.Do(command, cancellationToken);
        return response.ParameterValues;
    }
}
