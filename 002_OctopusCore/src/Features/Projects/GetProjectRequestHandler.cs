/*
 * Looks up a single project by the request's identifier in the read-only project store, passes it
 * to the resource creator, and wraps the resulting project resource in the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Projects.Mapping;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects;

public class GetProjectRequestHandler(
    IReadOnlyDocumentStore<Project, string> projectDocumentStore,
    ICreateProjectResourceFromProject resourceCreator
) : IHandleRequest<GetProjectRequest, GetProjectResponse>
{
	public async Task<GetProjectResponse> Handle(GetProjectRequest request, CancellationToken cancellationToken)
	{
		var project = await projectDocumentStore.GetAsync(request.Id.Value, cancellationToken);

		return new GetProjectResponse(await resourceCreator.Create(project, cancellationToken));
	}
}
