/*
 * Returns the project intents stored for a project, named by id or slug. It resolves the project,
 * converts its id to a project id, and queries the intents store for the first matching record.
 * When the project has no intents document, the response holds null rather than failing.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Contracts;
using Octopus.Core.Features.ProjectIntents.Bff.MessageContracts;
using Octopus.Core.Features.ProjectIntents.Mapping;
using Octopus.Core.Features.Projects;
using Octopus.Core.Model.ProjectIntents;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.TinyTypes;
using Octopus.TinyTypes.Json;

namespace Octopus.Core.Features.ProjectIntents.Bff
{
    public class GetProjectIntentsBffRequestHandler : IHandleRequest<GetProjectIntentsBffRequest, GetProjectIntentsBffResponse>
    {
        /// <summary>
        /// Read-only store of intents documents, keyed by their own intents id and filtered here by
        /// project id.
        /// </summary>
        private readonly IReadOnlyDocumentStore<Model.ProjectIntents.ProjectIntents, ProjectIntentsId> documentStore;
        /// <summary>
        /// Read-only project store, used only to turn the request's project name into a project id.
        /// </summary>
        private readonly IReadOnlyDocumentStore<Model.Projects.Project, string> projectStore;

        public GetProjectIntentsBffRequestHandler(IReadOnlyDocumentStore<Model.ProjectIntents.ProjectIntents, ProjectIntentsId> documentStore,
            IReadOnlyDocumentStore<Model.Projects.Project, string> projectStore)
        {
            this.documentStore = documentStore;
            this.projectStore = projectStore;
        }

        public async Task<GetProjectIntentsBffResponse> Handle(GetProjectIntentsBffRequest request, CancellationToken cancellationToken)
        {
            // The project name value is used as either an id or a slug, so both forms resolve to
            // the same project.
            var project = await projectStore.ByIdOrSlug(request.ProjectName.Value, cancellationToken);
            var projectId = project.Id.ToProjectId();
            // Takes the first intents document whose project id matches. No ordering is applied.
            var result = await documentStore.Query()
                .Where(x => x.ProjectId == projectId)
                .FirstOrDefaultAsync(cancellationToken)
                .ConfigureAwait(false);

            // The null-conditional call maps only a found document. When nothing matches, the
            // response's ProjectIntents stays null.
            return new GetProjectIntentsBffResponse(result?.ToProjectIntentsResource());
        }
    }
}
