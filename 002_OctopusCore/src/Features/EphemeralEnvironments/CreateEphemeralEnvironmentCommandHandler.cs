/*
 * Attaches a project to an ephemeral deployment environment and creates that environment when it
 * does not exist yet. Handle loads the project, then finds the parent environment through the
 * project's ephemeral-environment channel and that channel's lifecycle. It then reuses a matching
 * ephemeral environment or allocates and adds a new one. Finally it connects the project, saves
 * the environment with Update and returns its id as a deployment environment id. The parent is
 * resolved first because a name match under a different parent is rejected.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Environments.MessageContracts;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Time;

namespace Octopus.Core.Features.EphemeralEnvironments
{
    public class CreateEphemeralEnvironmentCommandHandler : IHandleCommand<CreateEphemeralEnvironmentCommand, CreateEphemeralEnvironmentResponse>
    {
        private readonly IReadOnlyDocumentStore<ParentDeploymentEnvironment, string> parentDeploymentEnvironmentStore;
        private readonly IDocumentStore<EphemeralDeploymentEnvironment, string> ephemeralDeploymentEnvironmentStore;
        private readonly IReadOnlyDocumentStore<Channel, string> channelStore;
        private readonly IReadOnlyDocumentStore<EphemeralEnvironmentLifecycle, string> lifecycleStore;
        private readonly IReadOnlyDocumentStore<Project, string> projectStore;
        private readonly ISlugProvider<DeploymentEnvironmentBase, string> slugProvider;
        /// <summary>
        /// Supplies the creation timestamp of new environments and is also passed to
        /// ConnectProject.
        /// </summary>
        private readonly IClock clock;

        public CreateEphemeralEnvironmentCommandHandler(IReadOnlyDocumentStore<ParentDeploymentEnvironment, string> parentDeploymentEnvironmentStore,
            IDocumentStore<EphemeralDeploymentEnvironment, string> ephemeralDeploymentEnvironmentStore, IReadOnlyDocumentStore<Channel, string> channelStore,
            IReadOnlyDocumentStore<EphemeralEnvironmentLifecycle, string> lifecycleStore, IReadOnlyDocumentStore<Project, string> projectStore,
            ISlugProvider<DeploymentEnvironmentBase, string> slugProvider, IClock clock)
        {
            this.parentDeploymentEnvironmentStore = parentDeploymentEnvironmentStore;
            this.ephemeralDeploymentEnvironmentStore = ephemeralDeploymentEnvironmentStore;
            this.channelStore = channelStore;
            this.lifecycleStore = lifecycleStore;
            this.projectStore = projectStore;
            this.slugProvider = slugProvider;
            this.clock = clock;
        }

        public async Task<CreateEphemeralEnvironmentResponse> Handle(CreateEphemeralEnvironmentCommand command, CancellationToken cancellationToken)
        {
            var project = await projectStore.GetAsync(command.ProjectId.Value, cancellationToken);

            // Throws DomainException before any environment is touched when the project has no
            // usable ephemeral-environment channel.
            var projectsParentEnvironment = await GetParentDeploymentEnvironmentForProject(command.ProjectId, cancellationToken);

            var environment = await GetOrCreateEphemeralEnvironment(command, projectsParentEnvironment, cancellationToken);

            environment.ConnectProject(project, clock);

            // Runs for both reused and newly added environments, so the connection made just above
            // is saved in either case.
            await ephemeralDeploymentEnvironmentStore.Update(environment, cancellationToken);

            return new CreateEphemeralEnvironmentResponse(environment.Id.ToDeploymentEnvironmentId());
        }

        private async Task<EphemeralDeploymentEnvironment> GetOrCreateEphemeralEnvironment(CreateEphemeralEnvironmentCommand command, ParentDeploymentEnvironment projectsParentEnvironment,
            CancellationToken cancellationToken)
        {
            // Matches on space and name only, not on project. If projects A and B both resolve to
            // parent P, a request for name "pr-12" in space S from B returns the environment A
            // created, and B is connected to it.
            var environmentForSameProject = await ephemeralDeploymentEnvironmentStore.Query().FirstOrDefaultAsync(
                e => e.SpaceId == command.SpaceId &&
                     e.Name == command.EnvironmentName,
                cancellationToken
            );

            if (environmentForSameProject is not null)
            {
                if (environmentForSameProject.ParentEnvironmentId == projectsParentEnvironment.Id)
                {
                    return environmentForSameProject;
                }

                // The same name in the same space under another parent is refused, so names stay
                // unique per space across parents.
                throw new DomainException("An environment with that name already exists under a different parent environment");
            }

            // An id is allocated only when no existing environment matched.
            var id = await ephemeralDeploymentEnvironmentStore.AllocateId(cancellationToken);

            // The slug is made unique within the command's space, the same scope as the name
            // lookup above.
            var slug = await slugProvider.DeriveSlugFromName(command.EnvironmentName, SlugScoping.ForSpace<DeploymentEnvironmentBase>(command.SpaceId), cancellationToken);

            var environment = new EphemeralDeploymentEnvironment(command.SpaceId, id.ToDeploymentEnvironmentId(), projectsParentEnvironment, command.EnvironmentName, slug, clock.GetUtcTime());

            // Added here with no project connected yet; Handle connects the project and then
            // persists the change through Update.
            await ephemeralDeploymentEnvironmentStore.Add(environment, cancellationToken);

            return environment;
        }

        private async Task<ParentDeploymentEnvironment> GetParentDeploymentEnvironmentForProject(ProjectId projectId, CancellationToken cancellationToken)
        {
            // Looked up with all permissions, so the caller's own rights do not hide the channel.
            // Only the first channel of type EphemeralEnvironment for the project is used.
            var ephemeralEnvironmentChannel = await channelStore.AsUserWithAllPermissions()
                                                                .Query()
                                                                .FirstOrDefaultAsync(x => x.ProjectId == projectId && x.Type == ChannelType.EphemeralEnvironment, cancellationToken);
            if (ephemeralEnvironmentChannel is null)
            {
                throw new DomainException("Project does not have an ephemeral environment channel associated with it");
            }

            // Without a lifecycle there is no route to a parent environment.
            if (ephemeralEnvironmentChannel.LifecycleId is null)
            {
                throw new DomainException("Ephemeral environment channel is not configured with a parent environment correctly, please check the configuration of the channel");
            }

            var lifecycle = await lifecycleStore.AsUserWithAllPermissions().GetAsync(ephemeralEnvironmentChannel.LifecycleId.Value, cancellationToken);

            // The parent comes from the lifecycle's ParentEnvironmentId and is read through the
            // plain store, not the all-permissions view used for the channel and lifecycle.
            var projectsParentEnvironment = await parentDeploymentEnvironmentStore.GetAsync(lifecycle.ParentEnvironmentId.Value, cancellationToken);
            return projectsParentEnvironment;
        }
    }
}
