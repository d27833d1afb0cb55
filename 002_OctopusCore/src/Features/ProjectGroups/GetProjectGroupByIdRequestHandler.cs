/*
 * Loads one project group by the id in the request and maps it to a resource for the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProjectGroups.MessageContracts;
using Octopus.Core.Features.ProjectGroups.Mapping;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ProjectGroups
{
    public class GetProjectGroupByIdRequestHandler :
        IHandleRequest<GetProjectGroupByIdRequest, GetProjectGroupByIdResponse>
    {
        readonly IReadOnlyDocumentStore<ProjectGroup, string> projectGroupDocumentStore;

        public GetProjectGroupByIdRequestHandler(IReadOnlyDocumentStore<ProjectGroup, string> projectGroupDocumentStore)
        {
            this.projectGroupDocumentStore = projectGroupDocumentStore;
        }

        public async Task<GetProjectGroupByIdResponse> Handle(GetProjectGroupByIdRequest request, CancellationToken cancellationToken)
            => new(
                (await projectGroupDocumentStore.GetAsync(request.Id.Value, cancellationToken))
                .ToProjectGroupResource());
    }
}
