/*
 * Upserts a project's intents from a resource. The handler looks up an existing intents document
 * by the resource's project id. If none is found, it loads the project, allocates a new id, builds
 * a new document from that project and adds it. Otherwise it updates the document it found. Both
 * paths copy the same answer fields through one mapping helper.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Contracts;
using Octopus.Core.Features.ProjectIntents.Bff.MessageContracts;
using Octopus.Core.Features.Projects;
using Octopus.Core.Model.ProjectIntents;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using Octopus.TinyTypes;
using Octopus.TinyTypes.Json;

namespace Octopus.Core.Features.ProjectIntents.Bff
{
    public class SetProjectIntentsBffCommandHandler : IHandleCommand<SetProjectIntentsBffCommand, SetProjectIntentsBffResponse>
    {
        private readonly IDocumentStore<Model.ProjectIntents.ProjectIntents, ProjectIntentsId> documentStore;
        private readonly IReadOnlyDocumentStore<Model.Projects.Project, string> projectStore;

        public SetProjectIntentsBffCommandHandler(IDocumentStore<Model.ProjectIntents.ProjectIntents, ProjectIntentsId> documentStore,
            IReadOnlyDocumentStore<Model.Projects.Project, string> projectStore)
        {
            this.documentStore = documentStore;
            this.projectStore = projectStore;
        }

        public async Task<SetProjectIntentsBffResponse> Handle(SetProjectIntentsBffCommand command, CancellationToken cancellationToken)
        {
            // Looks up the existing intents document for this project. Only the first match is
            // used.
            var entity = (await documentStore.Query()
                .Where(x => x.ProjectId == command.ProjectIntents.ProjectId)
                .FirstOrDefaultAsync(cancellationToken)
                .ConfigureAwait(false));

            if (entity == null)
            {
                // Loads the project only on the create path. The null-forgiving operator assumes
                // the resource carries a project id, and the project must exist so the new
                // document can be built from it.
                var project = await projectStore.GetAsync(command.ProjectIntents.ProjectId!.Value, cancellationToken);
                var newId = await documentStore.AllocateId(cancellationToken);
                // Identity fields of the new document come from the allocated id and the loaded
                // project, not from the resource.
                var target = new Model.ProjectIntents.ProjectIntents(newId, project);
                MapProjectIntents(command.ProjectIntents, target);
                await documentStore.Add(target, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                MapProjectIntents(command.ProjectIntents, entity);
                await documentStore.Update(entity, cancellationToken).ConfigureAwait(false);
            }

            return new SetProjectIntentsBffResponse();
        }

        /// <summary>
        /// Copies only the questionnaire answers, the runbook-only flag and the VCS flag. Id,
        /// space, project and group ids on the target are never overwritten from the resource, so a
        /// resource cannot move an existing document to another project.
        /// </summary>
        static void MapProjectIntents(ProjectIntentsResource source, Model.ProjectIntents.ProjectIntents target)
        {
            target.ChangeQuestionnaireAnswers(source.ApplicationType, source.BuildServer, source.DeploymentLocation, source.PackageLocation);
            target.ChangeRunbookOnly(source.RunbookOnly);
            target.ChangeIsVcsProject(source.IsVcsProject);
        }
    }
}
