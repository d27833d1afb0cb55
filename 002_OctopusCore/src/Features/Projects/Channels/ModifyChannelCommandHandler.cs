/*
 * Applies a modify-channel command to a stored channel and saves it. Handle loads the channel,
 * rejects settings that do not fit its type, and then changes its fields one group at a time. Most
 * optional groups are left as they are when the command gives null. Version rules are checked
 * against the expanded deployment process unless the project is Git-backed. The default-channel
 * step, validation and the store write come last in that order, and the response is built from the
 * saved channel.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Channels;
using Octopus.Core.Features.Channels.Mapping;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Slugs;
using Octopus.Core.Validation;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.Projects.Channels
{
    public class ModifyChannelCommandHandler : IHandleCommand<ModifyChannelCommand, ModifyChannelResponse>
    {
        private readonly IDocumentStore<Channel, string> channelDocumentStore;
        private readonly ICreateChannelResourceFromChannel channelResourceCreator;
        private readonly DefaultChannelUpdater defaultChannelUpdater;
        private readonly IDocumentValidator<Channel> channelValidator;
        private readonly IReadOnlyDocumentStore<Project, string> projectRepository;
        private readonly ISlugProvider<Channel, string> slugProvider;
        private readonly IReadOnlyDocumentStore<Lifecycle, string> lifecycleDocumentStore;
        private readonly IReadOnlyDocumentStore<ParentDeploymentEnvironment, string> parentEnvironmentStore;
        private readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore;
        private readonly IProcessTemplateStepExpander processTemplateStepExpander;
        private readonly ICanonicalTagNameMapper canonicalTagNameMapper;

        public ModifyChannelCommandHandler(IDocumentStore<Channel, string> channelDocumentStore,
            ICreateChannelResourceFromChannel channelResourceCreator,
            IDocumentValidator<Channel> channelValidator,
            ICanonicalTagNameMapper canonicalTagNameMapper,
            IReadOnlyDocumentStore<Project, string> projectRepository,
            ISlugProvider<Channel, string> slugProvider,
            IReadOnlyDocumentStore<Lifecycle, string> lifecycleDocumentStore,
            IReadOnlyDocumentStore<ParentDeploymentEnvironment, string> parentEnvironmentStore,
            IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> deploymentProcessStore,
            IProcessTemplateStepExpander processTemplateStepExpander)
        {
            this.channelDocumentStore = channelDocumentStore;
            this.channelResourceCreator = channelResourceCreator;
            // The updater is built here from the same channel store rather than injected, so it
            // reads and writes the same documents this handler does.
            this.defaultChannelUpdater = new DefaultChannelUpdater(channelDocumentStore);
            this.channelValidator = channelValidator;
            this.projectRepository = projectRepository;
            this.slugProvider = slugProvider;
            this.lifecycleDocumentStore = lifecycleDocumentStore;
            this.parentEnvironmentStore = parentEnvironmentStore;
            this.deploymentProcessStore = deploymentProcessStore;
            this.processTemplateStepExpander = processTemplateStepExpander;
            this.canonicalTagNameMapper = canonicalTagNameMapper;
        }

        public async Task<ModifyChannelResponse> Handle(ModifyChannelCommand command, CancellationToken cancellationToken)
        {
            var channel = await channelDocumentStore.GetAsync(command.Id.Value, cancellationToken: cancellationToken);

            // The ephemeral-only fields are rejected before any field of the loaded channel is
            // changed.
            ValidateCommand(command, channel);

            channel.ChangeDescription(command.Description);
            channel.ChangeIsDefault(command.IsDefault);
            channel.ChangeName(command.Name);

            // A non-empty command slug wins. A null or empty slug falls back to the provider,
            // scoped to the channel's space and project.
            var slug = !string.IsNullOrEmpty(command.Slug)
                ? command.Slug
                : await slugProvider.GetExistingOrNewSlug(channel, SlugScoping.ForProject<Channel>(channel.SpaceId, channel.ProjectId), cancellationToken);
            channel.ChangeSlug(slug);

            LifecycleIdOrName? lifecycleIdOrName = command.LifecycleId;
            // The resolved value can be null when a lifecycle channel is sent no lifecycle, and it
            // is passed to the channel as is.
            lifecycleIdOrName = await GetAndValidateChannelLifecycle(command, channel, cancellationToken);
            channel.ChangeLifecycleId(lifecycleIdOrName);
            
            // Null leaves the existing tags alone. Any non-null list replaces them all, even an
            // empty one. Each canonical tag name is mapped to a tag ID first.
            if (command.TenantTags != null)
            {
                channel.TenantTags.ReplaceAll(command.TenantTags.Select(t => canonicalTagNameMapper.GetTagIdFromCanonicalTagName(t).ToTagCanonicalIdOrName()));
            }

            var project = await projectRepository.GetAsync(command.ProjectId.Value, cancellationToken);
            // Null rules leave the existing version rules unchanged.
            if (command.Rules != null)
            {
                // On Git-backed projects the rules are applied without a deployment process to
                // check them against.
                if (project.PersistenceSettings is GitPersistenceSettings)
                {
                    channel.ChangeRules(command.Rules.Select(r => r.ToChannelVersionRule()));
                } else {
                    var projectReference = ProjectReference.FromProjectPath(project, project.ToProjectPath());
                    // The process is read with elevated permission, as the reason string says, so
                    // that the step references in the rules can be checked even if the caller
                    // cannot view the process.
                    var deploymentProcess = await deploymentProcessStore.AsUserWithAllPermissions("Validating channel rules requires access to deployment process to ensure action IDs/names exist")
                        .GetAsync(projectReference.DeploymentProcessId, cancellationToken);
                    DeploymentProcess expandedDeploymentProcess;
                    try
                    {
                        // Template steps are expanded so the rules are checked against the full
                        // set of steps.
                        expandedDeploymentProcess = await processTemplateStepExpander.Expand(deploymentProcess, cancellationToken);
                    }
                    catch (ProcessTemplateUnsharedException ex)
                    {
                        // An unshared template is turned into a DomainException, and the message
                        // gains guidance on how to unblock edits.
                        throw new DomainException(ex.Message + " To make changes in this project, remove the template from the process.", ex);
                    }
                    
                    channel.ChangeRules(command.Rules.Select(r => r.ToChannelVersionRule()), expandedDeploymentProcess);
                }
            }

            // On Git projects the reference rules replace the existing ones. On other projects an
            // empty list is accepted and does nothing, while any rule throws.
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
                // A resource rule with a null or empty ID gets a new GUID, and rules that already
                // have IDs keep them.
                channel.ChangeGitResourceRules(command.GitResourceRules
                                                        .Select(rr => new ChannelGitResourceRule(
                                                                            string.IsNullOrEmpty(rr.Id) ? Guid.NewGuid().ToString() : rr.Id,
                                                                            rr.GitDependencyActions.Select(gda => new DeploymentActionGitDependency(gda.DeploymentActionSlug, gda.GitDependencyName)).ToList(),
                                                                            rr.Rules.Select(rule => rule.ToGitRefRulePattern()).ToList()))
                                                        .ToList());
            }

            if (command.CustomFieldDefinitions != null)
            {
                // Given definitions replace the existing list; each keeps only its field name and
                // description.
                channel.ChangeCustomFieldDefinitions(command.CustomFieldDefinitions
                    .Select(d => new ChannelCustomFieldDefinition(d.FieldName, d.Description))
                    .ToList());
            }

            // Only ephemeral channels reach this. Lifecycle channels with these fields were
            // already rejected by ValidateCommand.
            if (channel.Type == ChannelType.EphemeralEnvironment)
            {
                // Precedence runs from the command, to the stored value, to true. Example: the
                // command sends null and the channel stores false, so false is used and
                // auto-deploy is turned off.
                var shouldAutoDeploy = command.AutomaticEphemeralEnvironmentDeployments ?? channel.AutomaticEphemeralEnvironmentDeployments  ?? true;
                if (shouldAutoDeploy)
                {
                    // The name template follows the same order: command, then stored, then an
                    // empty string.
                    var nameTemplate = command.EphemeralEnvironmentNameTemplate ?? channel.EphemeralEnvironmentNameTemplate ?? "";
                    channel.AutomaticallyDeployToEphemeralEnvironments(nameTemplate);
                }
                else
                {
                    channel.DoNotAutomaticallyDeployToEphemeralEnvironments();
                }
            }

            // This runs after every field change and before validation and the write.
            await defaultChannelUpdater.Update(channel, cancellationToken);

            // Validation happens before the write, so a channel that fails it is not stored.
            await channel.Validate(channelValidator, cancellationToken);

            await channelDocumentStore.Update(channel, cancellationToken);

            // The resource is built from the channel as it was just saved.
            return new ModifyChannelResponse(await channelResourceCreator.Create(channel, cancellationToken));
        }

        /// <summary>
        /// Only Lifecycle channels are checked here. For them each ephemeral field must be null,
        /// not merely empty or false.
        /// </summary>
        private void ValidateCommand(ModifyChannelCommand command, Channel channel)
        {
            if (channel.Type == ChannelType.Lifecycle)
            {
                if (command.EphemeralEnvironmentNameTemplate != null)
                {
                    throw new DomainException($"An ephemeral environment name template can only be provided for an Ephemeral Environment channel.");
                }
                
                if (command.AutomaticEphemeralEnvironmentDeployments != null)
                {
                    throw new DomainException($"Auto deployments to ephemeral environments can only be set for an Ephemeral Environment channel.");
                }
            }
        }

        /// <summary>
        /// Ephemeral channels take the parent environment's lifecycle and must not name one
        /// themselves. Lifecycle channels look up an optional given lifecycle. Any other type
        /// throws.
        /// </summary>
        private async Task<LifecycleIdOrName?> GetAndValidateChannelLifecycle(ModifyChannelCommand command, Channel channel, CancellationToken cancellationToken)
        {
            var lifecycleIdOrName = command.LifecycleId;

            // get lifecycle from parent environment here
            if (channel.Type == ChannelType.EphemeralEnvironment)
            {
                if (lifecycleIdOrName != null)
                {
                    throw new DomainException($"A lifecycle must not be provided for an Ephemeral Environment channel.");
                }

                if (command.ParentEnvironmentId == null)
                {
                    throw new DomainException($"A parent environment must be provided for an Ephemeral Environment channel.");
                }
                
                var parentEnvironmentDetails = await parentEnvironmentStore.GetAsync(command.ParentEnvironmentId.Value, cancellationToken);
                // The channel takes the lifecycle ID stored on its parent environment.
                return parentEnvironmentDetails.LifecycleId.Value.ToLifecycleIdOrName();
            }

            if (channel.Type == ChannelType.Lifecycle)
            {
                if (command.ParentEnvironmentId != null)
                {
                    throw new DomainException($"A parent environment must not be provided for a lifecycle channel.");
                }

                if (lifecycleIdOrName != null)
                {
                    // The lookup runs with elevated permission, so a caller who cannot view
                    // lifecycles can still point a channel at one.
                    var lifecycle = (await lifecycleDocumentStore
                                            .AsUserWithAllPermissions("User may not have permission to view lifecycles directly but can still modifying a channel referencing the lifecycle.")
                                            .FindAsync(new[] { lifecycleIdOrName }, cancellationToken)).FirstOrDefault();
                    if (lifecycle is null)
                    {
                        throw new DomainException($"Lifecycle '{lifecycleIdOrName}' could not be found.");
                    }
                    // The found lifecycle's own ID is returned, so a lifecycle given by name is
                    // stored by its ID.
                    return lifecycle.Id.ToLifecycleIdOrName();
                }

                // With no lifecycle given, null is returned.
                return default;
            }

            // Only EphemeralEnvironment and Lifecycle channels are handled.
            throw new InvalidOperationException($"Unsupported channel type '{channel.Type}'.");
        }
    }
}
