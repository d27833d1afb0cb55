using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.RunbookSnapshots.Mapping;
using Octopus.Core.Features.RunbookSnapshots.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.RunbookSnapshots
{
    /// <summary>
    /// Resolves a snapshot from a value that may be either its id or its name, scoped to one
    /// project only when falling back to the name.
    /// </summary>
    public class GetRunbookSnapshotForProjectByNameRequestHandler : IHandleRequest<GetRunbookSnapshotForProjectByNameRequest, GetRunbookSnapshotForProjectByNameResponse>
    {
        private readonly IReadOnlyDocumentStore<Model.Projects.RunbookSnapshot, string> runbookSnapshotDocumentStore;
        private readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;

        public GetRunbookSnapshotForProjectByNameRequestHandler(
            IReadOnlyDocumentStore<Model.Projects.RunbookSnapshot, string> runbookSnapshotDocumentStore,
            IReadOnlyDocumentStore<Project, string> projectDocumentStore)
        {
            this.runbookSnapshotDocumentStore = runbookSnapshotDocumentStore;
            this.projectDocumentStore = projectDocumentStore;
        }

        public async Task<GetRunbookSnapshotForProjectByNameResponse> Handle(GetRunbookSnapshotForProjectByNameRequest request,
            CancellationToken cancellationToken)
        {
            // the frontend calls the same endpoint with id or name. We want to start the lookup by snapshot id, then fallback to lookup by name.
            var snapshot = await runbookSnapshotDocumentStore.GetOrNullAsync(request.IdOrName, cancellationToken);

            // An id hit is returned without checking its project, so an id from another project
            // still resolves here.
            if (snapshot == null)
            {
                // Name lookup returns the first match only; if two snapshots in the project share
                // a name, which one comes back is not fixed by any ordering.
                snapshot = await GetSnapshotByNameAndProject(request.IdOrName, request.ProjectId, cancellationToken);
            }
            
            if (snapshot == null)
            {
                // The project is loaded only to put its name in the error message, so a missing
                // snapshot costs one extra read.
                var project = await projectDocumentStore.GetAsync(request.ProjectId.Value, cancellationToken);
                throw new EntityNotFoundException($"RunbookSnapshot '{request.IdOrName}' for project '{project.Name}' was not found.")
                    .WithEntityType<Model.Projects.RunbookSnapshot>()
                    .WithData("ProjectId", request.ProjectId)
                    .WithData("name", request.IdOrName);
            }
            
            return new GetRunbookSnapshotForProjectByNameResponse(snapshot.ToRunbookSnapshotResource());
        }

        // this is moderately maintainable query that makes the code around it a mess. 
            // We traded efficiency for maintainability as this will be rarely used and will only touch a maximum of ~30 documents.
        private Task<Model.Projects.RunbookSnapshot> GetSnapshotByNameAndProject(string name, ProjectId projectId, CancellationToken cancellationToken) =>
            runbookSnapshotDocumentStore.Query().Where(p => p.Name == name  && p.ProjectId == projectId).FirstOrDefaultAsync(cancellationToken);
    }
}
