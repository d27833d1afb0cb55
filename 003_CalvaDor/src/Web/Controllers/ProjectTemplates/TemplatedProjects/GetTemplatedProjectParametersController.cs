/*
 * Serves a templated project's parameters over two GET routes: one keyed by project id, and one
 * that also carries a git ref segment. Each action hands its bound request to the mediator and
 * awaits the response. It then merges the response's parameter definitions and their values into
 * one ProjectTemplateParametersResource.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ProjectTemplates.TemplatedProjects.MessageContracts;
using Octopus.Core.Resources.ProjectTemplates;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ProjectTemplates.TemplatedProjects;

[ExperimentalApiAttribute]
public class GetTemplatedProjectParametersController : SpaceScopedApiController
{
    readonly IMediator mediator;

    public GetTemplatedProjectParametersController(IMediator mediator)
    {
        this.mediator = mediator;
    }

    [HttpGet("projects/{projectId}/template/parameters")]
    public async Task<ProjectTemplateParametersResource> GetTemplatedProjectParametersInDatabase(GetTemplatedProjectParametersInDatabaseRequest request,
        CancellationToken cancellationToken)
    {
        // ASP.NET Core binds the CancellationToken to the request's abort signal, so passing it on
        // lets a dropped connection cancel the mediator call.
        var response = await mediator.Request(request, cancellationToken);
        return new ProjectTemplateParametersResource(response.Parameters, response.ParameterValues);
    }

    [HttpGet("projects/{projectId}/{gitRef}/template/parameters")]
    public async Task<ProjectTemplateParametersResource> GetTemplatedProjectParametersInGit(GetTemplatedProjectParametersInGitRequest request,
        CancellationToken cancellationToken)
    {
        var response = await mediator.Request(request, cancellationToken);
        return new ProjectTemplateParametersResource(response.Parameters, response.ParameterValues);
    }
}
