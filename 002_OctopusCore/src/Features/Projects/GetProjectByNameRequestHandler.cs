/*
 * Finds a project by its exact name and returns it as a project resource. When no project has that
 * name, it throws a not-found error carrying the entity type and the requested name.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects.Mapping;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects;

public class GetProjectByNameRequestHandler : IHandleRequest<GetProjectByNameRequest, GetProjectByNameResponse>
{
    readonly IReadOnlyDocumentStore<Project, string> projects;
    readonly ICreateProjectResourceFromProject resourceCreator;

    public GetProjectByNameRequestHandler(IReadOnlyDocumentStore<Project, string> projects, ICreateProjectResourceFromProject resourceCreator)
    {
        this.projects = projects;
        this.resourceCreator = resourceCreator;
    }

    public async Task<GetProjectByNameResponse> Handle(GetProjectByNameRequest request, CancellationToken cancellationToken)
    {
        var nameValue = request.Name.Value;
        // Every project with that name is pulled into a list. SingleOrDefault then turns zero
        // results into null, which leads to the not-found error. It turns more than one result
        // into an InvalidOperationException rather than picking one.
        var queryResults = await projects.Query().Where(p => p.Name == nameValue).ToListAsync(cancellationToken);
        var project = queryResults.SingleOrDefault();

        if (project is null)
        {
            throw new EntityNotFoundException($"Project named '{request.Name}' was not found.")
                .WithEntityType<Project>()
                .WithEntityName<ProjectName>(request.Name);
        }

        return new GetProjectByNameResponse(await resourceCreator.Create(project, cancellationToken));
    }
}
