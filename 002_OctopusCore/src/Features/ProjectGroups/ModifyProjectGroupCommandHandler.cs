/*
 * Updates an existing project group from a modify command and returns its resource. It loads the
 * group by id, replaces its name, description and slug, and then writes it back through the store.
 * The slug provider is called only when the command has no slug.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProjectGroups.MessageContracts;
using Octopus.Core.Features.ProjectGroups.Mapping;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ProjectGroups
{
    public class ModifyProjectGroupCommandHandler : IHandleCommand<ModifyProjectGroupCommand, ModifyProjectGroupResponse>
    {
        const int DescriptionMaxLength = 10240;

        readonly IDocumentStore<ProjectGroup, string> projectGroupDocumentStore;
        readonly ISlugProvider<ProjectGroup, string> slugProvider;

        public ModifyProjectGroupCommandHandler(IDocumentStore<ProjectGroup, string> projectGroupDocumentStore, ISlugProvider<ProjectGroup, string> slugProvider)
        {
            this.projectGroupDocumentStore = projectGroupDocumentStore;
            this.slugProvider = slugProvider;
        }

        public async Task<ModifyProjectGroupResponse> Handle(ModifyProjectGroupCommand command, CancellationToken cancellationToken)
        {
            var projectGroup = await projectGroupDocumentStore.GetAsync(command.Id.Value, cancellationToken);

            projectGroup.ChangeName(command.Name);
            // A null from the trim-and-length helper becomes an empty string, so ChangeDescription
            // always receives a non-null value.
            projectGroup.ChangeDescription(command.Description.TrimAndVerifyLengthLessThan(DescriptionMaxLength) ?? string.Empty);
            // A null or empty Slug makes the provider derive one from the new name within the
            // command's space; for example, Slug = "" and Name = "Web Apps" asks for a slug
            // derived from "Web Apps".
            projectGroup.ChangeSlug(string.IsNullOrEmpty(command.Slug) ? await slugProvider.DeriveSlugFromName(command.Name, SlugScoping.ForSpace<ProjectGroup>(command.SpaceId), cancellationToken) : command.Slug);

            await projectGroupDocumentStore.Update(projectGroup, cancellationToken);

            return new ModifyProjectGroupResponse(projectGroup.ToProjectGroupResource());
        }
    }
}
