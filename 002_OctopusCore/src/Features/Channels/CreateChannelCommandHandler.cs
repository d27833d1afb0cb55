/*
 * Builds and stores a new project channel from a create command, then returns it as a resource.
 * Handle allocates an id and slug, turns the command's type string into a ChannelType, and
 * resolves the lifecycle: ephemeral channels inherit it from a parent environment, while lifecycle
 * channels take an optional lifecycle. It then applies tags, version rules (checked against the
 * expanded database process for non-Git projects), ephemeral deployment settings, Git rules and
 * custom fields. The order at the end matters: any other default channel is cleared, the channel
 * is validated, and only then is it added to the store.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Channels.Mapping;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Features.Projects.Channels;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs;
using Octopus.Core.Validation;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.Channels
{
    /// <summary>
    /// Every dependency except the default-channel updater is injected; the command is rejected
    /// with DomainException when its inputs break a channel rule.
    /// </summary>
    public class CreateChannelCommandHandler : IHandleCommand<CreateChannelCommand, CreateChannelResponse>
    {
        readonly IDocumentStore<Channel, string> channelDocumentStore;
        readonly ICreateChannelResourceFromChannel channelResourceCreator;
        /// <summary>
        /// Built in the constructor over the same channel store rather than injected, so
        /// default-flag changes go to the store this handler writes to.
        /// </summary>
        readonly DefaultChannelUpdater defaultChannelUpdater;
        readonly IDocumentValidator<Channel> channelValidator;
        readonly ISlugProvider<Channel, string> slugProvider;
        readonly IReadOnlyDocumentStore<Project, string> projectRepository;
        readonly IReadOnlyDocumentStore<Lifecycle, string> lifecycleDocumentStore;
        readonly IReadOnlyDocumentStore<ParentDeploymentEnvironment, string> parentEnvironmentStore;
        readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore;
        readonly IProcessTemplateStepExpander processTemplateStepExpander;
        readonly ICanonicalTagNameMapper canonicalTagNameMapper;

        public CreateChannelCommandHandler(
            IDocumentStore<Channel, string> channelDocumentStore,
            ICreateChannelResourceFromChannel channelResourceCreator,
            IDocumentValidator<Channel> channelValidator,
            ISlugProvider<Channel, string> slugProvider,
            IReadOnlyDocumentStore<Project, string> projectRepository,
            IReadOnlyDocumentStore<Lifecycle, string> lifecycleDocumentStore,
            IReadOnlyDocumentStore<ParentDeploymentEnvironment, string> parentEnvironmentStore,
            IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore,
            IProcessTemplateStepExpander processTemplateStepExpander,
            ICanonicalTagNameMapper canonicalTagNameMapper)
        {
            this.channelDocumentStore = channelDocumentStore;
            this.channelResourceCreator = channelResourceCreator;
            defaultChannelUpdater = new DefaultChannelUpdater(channelDocumentStore);
            this.channelValidator = channelValidator;
            this.slugProvider = slugProvider;
            this.projectRepository = projectRepository;
            this.lifecycleDocumentStore = lifecycleDocumentStore;
            this.parentEnvironmentStore = parentEnvironmentStore;
            this.deploymentProcessStore = deploymentProcessStore;
            this.processTemplateStepExpander = processTemplateStepExpander;
            this.canonicalTagNameMapper = canonicalTagNameMapper;
        }

        public async Task<CreateChannelResponse> Handle(CreateChannelCommand command, CancellationToken cancellationToken)
        {
            // The id is allocated before any validation, so a command that later throws still uses
            // up an id.
            var id = await channelDocumentStore.AllocateId(cancellationToken);

            // A null or empty slug is derived from the name, scoped to the command's space and
            // project; a supplied slug is used as given.
            var slug = string.IsNullOrEmpty(command.Slug)
                ? await slugProvider.DeriveSlugFromName(command.Name, SlugScoping.ForProject<Channel>(command.SpaceId, command.ProjectId), cancellationToken)
                : command.Slug;

            // A null or empty Type means Lifecycle; any other value must match one of the two
            // ChannelTypes strings exactly, or a DomainException is thrown.
            ChannelType channelType = ChannelType.Lifecycle; 
            if(command.Type is not null && !string.IsNullOrEmpty(command.Type))
            {
                if(command.Type == ChannelTypes.EphemeralEnvironment)
                {
                    channelType = ChannelType.EphemeralEnvironment;
                }
                else if(command.Type == ChannelTypes.Lifecycle)
                {
                    channelType = ChannelType.Lifecycle;
                }
                else
                {
                     throw new DomainException($"Channel type '{command.Type}' is not supported");
                }
            }

            // Validation also happens during channel construction, but needs to happen for GetAndValidateChannelLifecycle which doesn't create the channel.
            LifecycleIdOrName? lifecycleId = command.LifecycleId;
            // The one-per-project limit for ephemeral channels is checked before the parent
            // environment is looked up.
            if (channelType == ChannelType.EphemeralEnvironment)
            {
                await CheckForEphemeralEnvironmentChannelOnProject(command.ProjectId, cancellationToken);
            }
            lifecycleId = await GetAndValidateChannelLifecycle(command, channelType, cancellationToken);

            // A null IsDefault becomes false, and the description is trimmed and checked against a
            // 10240 limit before the channel is built.
            var channel = new Channel(
                command.SpaceId,
                id.ToChannelId(),
                slug,
                command.Name,
                command.Description.TrimAndVerifyLengthLessThan(10240),
                command.IsDefault == true,
                lifecycleId,
                channelType)
            {
                ProjectId = command.ProjectId
            };
            
            if (command.TenantTags != null)
            {
                // Callers send canonical tag names; each one is mapped to a tag id before it
                // replaces the channel's tenant tags.
                channel.TenantTags.ReplaceAll(command.TenantTags.Select(t => canonicalTagNameMapper.GetTagIdFromCanonicalTagName(t).ToTagCanonicalIdOrName()));
            }

            // The project is loaded whether or not rules are given, because the Git reference rule
            // check further down also needs its persistence settings.
            var project = await projectRepository.GetAsync(command.ProjectId.Value, cancellationToken);
            if (command.Rules != null)
            {
                if (project.PersistenceSettings is GitPersistenceSettings)
                {
                    // Git projects don't have DeploymentProcessIds on their channels (the Process is loaded from Git at runtime). We should not perform the validation against
                    // the DB process like we do for non-Git projects.
                    channel.ChangeRules(command.Rules.Select(r => r.ToChannelVersionRule()));
                }
                else
                {
                    // The process id comes from the project reference, and the read is elevated so
                    // that a caller who cannot view the process can still create rules against it.
                    var projectReference = ProjectReference.FromProjectPath(project, project.ToProjectPath());
                    var dbProcess = await deploymentProcessStore.AsUserWithAllPermissions("Validating channel rules requires access to deployment process to ensure action IDs/names exist").GetAsync(projectReference.DeploymentProcessId, cancellationToken);

                    DeploymentProcess expanded;
                    try
                    {
                        // Process template steps are expanded so the rules are matched against the
                        // full step list rather than the template placeholders.
                        expanded = await processTemplateStepExpander.Expand(dbProcess, cancellationToken);
                    }
                    catch (ProcessTemplateUnsharedException de)
                    {
                        // The unshared-template error is rethrown as a DomainException with
                        // guidance appended, and the original is kept as the inner exception.
                        throw new DomainException(de.Message + " To make changes in this project, remove the template from the process.", de);
                    }

                    channel.ChangeRules(command.Rules.Select(r => r.ToChannelVersionRule()), expanded);
                }

                // Rules whose id is null, empty or whitespace get a new GUID; rules that already
                // have an id keep it.
                channel.Rules.Where(rule => string.IsNullOrWhiteSpace(rule.Id)).ForEach(rule => IdExtensionMethods.WithId(rule, Guid.NewGuid().ToString()));
            }

            // The raw command string is compared here rather than channelType; both mean the same
            // thing, because only an exact match gives an ephemeral type.
            if (command.Type == ChannelTypes.EphemeralEnvironment)
            {
                // A null AutomaticEphemeralEnvironmentDeployments counts as true, so automatic
                // deployment with the name template is the default.
                if (command.AutomaticEphemeralEnvironmentDeployments.GetValueOrDefault(true))
                {
                    channel.AutomaticallyDeployToEphemeralEnvironments(command.EphemeralEnvironmentNameTemplate);    
                }
                else
                {
                    channel.DoNotAutomaticallyDeployToEphemeralEnvironments();
                }
            }

            // A null list leaves the rules untouched; for a non-Git project an empty list is
            // accepted silently, and only a non-empty one is rejected.
            if (command.GitReferenceRules != null)
            {
                if (project.PersistenceSettings is GitPersistenceSettings)
                {
                    channel.ChangeGitReferenceRules(command.GitReferenceRules.Select(rule => rule.ToGitRefRulePattern()).ToList());
                }
                else if (command.GitReferenceRules.Count > 0)
                {
                    throw new DomainException("Setting Git reference rules is only supported for version controlled projects");
                }
            }

            if (command.GitResourceRules != null)
            {
                // Resource rule ids are replaced only when null or empty, unlike the version rules
                // above, where whitespace ids are replaced as well.
                channel.ChangeGitResourceRules(command.GitResourceRules.Select(rr =>
                        new ChannelGitResourceRule(
                            string.IsNullOrEmpty(rr.Id) ? Guid.NewGuid().ToString() : rr.Id,
                            rr.GitDependencyActions.Select(gda => new DeploymentActionGitDependency(gda.DeploymentActionSlug, gda.GitDependencyName)).ToList(),
                            rr.Rules.Select(rule => rule.ToGitRefRulePattern()).ToList()))
                    .ToList());
            }

            if (command.CustomFieldDefinitions != null)
            {
                channel.ChangeCustomFieldDefinitions(command.CustomFieldDefinitions.Select(d => new ChannelCustomFieldDefinition(d.FieldName, d.Description)).ToList());
            }

            // Runs before validation and storage; when this channel is the default, the project's
            // earlier default channel is updated to non-default.
            await defaultChannelUpdater.Update(channel, cancellationToken);

            // Validation comes after every change so the validator sees the finished channel; if
            // it throws, the add below is skipped.
            await channel.Validate(channelValidator, cancellationToken);

            await channelDocumentStore.Add(channel, cancellationToken);

            // The response carries a resource built from the stored channel object, not the
            // incoming command.
            return new CreateChannelResponse(await channelResourceCreator.Create(channel, cancellationToken));
        }

        /// <summary>
        /// Throws when the project already has an ephemeral environment channel; the type is
        /// compared by its integer value inside the store query.
        /// </summary>
        async Task CheckForEphemeralEnvironmentChannelOnProject(ProjectId projectId, CancellationToken cancellationToken)
        {
            var hasExistingEphemeralEnvironmentChannel = await channelDocumentStore
                .Query()
                .Where(c => c.ProjectId == projectId
                            && (int)c.Type == (int)ChannelType.EphemeralEnvironment)
                .AnyAsync(cancellationToken);

            if (hasExistingEphemeralEnvironmentChannel)
            {
                throw new DomainException("Ephemeral environment channels are limited to one per project.");
            }
        }

        /// <summary>
        /// Ephemeral channels must give a parent environment and no lifecycle, and they take the
        /// environment's lifecycle. Lifecycle channels must give no parent environment, and their
        /// lifecycle is optional, giving null when absent.
        /// </summary>
        async Task<LifecycleIdOrName?> GetAndValidateChannelLifecycle(CreateChannelCommand command, ChannelType channelType, CancellationToken cancellationToken)
        {
            if (channelType == ChannelType.EphemeralEnvironment)
            {
                if (command.LifecycleId != null)
                {
                    throw new DomainException("A lifecycle must not be provided for an Ephemeral Environment channel.");
                }

                if (command.ParentEnvironmentId == null)
                {
                    throw new DomainException("A parent environment must be provided for an Ephemeral Environment channel.");
                }

                // The parent environment is read with normal permissions, unlike the elevated
                // lifecycle lookup below.
                var environment = await parentEnvironmentStore.GetAsync(command.ParentEnvironmentId.Value, cancellationToken);

                return environment.LifecycleId.Value.ToLifecycleIdOrName();
            }

            if (channelType == ChannelType.Lifecycle)
            {
                if (command.ParentEnvironmentId != null)
                {
                    throw new DomainException("A parent environment must not be provided for a Lifecycle channel.");
                }

                if (command.LifecycleId != null)
                {
                    // Allow referencing the lifecycle even if the user doesn't have permissions to view the lifecycle directly (similar to DB projects needing access to variables)
                    var channelLifecycle = (await lifecycleDocumentStore
                        .AsUserWithAllPermissions("User may not have permission to view lifecycles directly but can still create a channel referencing the lifecycle.")
                        .FindAsync(new[] { command.LifecycleId }, cancellationToken)).FirstOrDefault();

                    if (channelLifecycle == null)
                    {
                        throw new DomainException($"Lifecycle '{command.LifecycleId}' could not be found.");
                    }

                    // The stored lifecycle's own Id is returned rather than the value from the
                    // command.
                    return channelLifecycle.Id.ToLifecycleIdOrName();
                }

                return null;
            }

            // Reached only for a ChannelType other than the two handled above; Handle never
            // produces one.
            throw new InvalidOperationException($"Unsupported channel type '{channelType}'.");
        }
    }
}
