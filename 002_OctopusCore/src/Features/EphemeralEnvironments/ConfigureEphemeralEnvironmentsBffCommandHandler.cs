/*
 * Sets up a project for ephemeral environments in one command. It first refuses if the project
 * already has an ephemeral-environment channel. It then gets or clones a parent environment and
 * its lifecycle, adds that lifecycle to the project, and creates a uniquely named channel of
 * ephemeral-environment type. The channel's custom field definitions come from release custom
 * field placeholders in the name template. Finally it attaches provisioning and deprovisioning
 * runbooks, either existing ones or new ones seeded with one inline PowerShell step: Git-stored
 * runbooks go to the default branch or a branch cut from it, with a commit message set on the
 * shared git transaction metadata, while database runbooks get a published snapshot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Environments;
using Octopus.Core.Features.EphemeralEnvironments.MessageContracts;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Features.RunbookSnapshots.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Git;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.VersionControlSystemStorage;
using Octopus.Git;
using Octopus.Git.Repositories;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Git;
using Octopus.Shared.Util;
using Octopus.Variables.Special;
using Octopus.Core.Git.Repositories;
using Octopus.Git.Repositories.References;

namespace Octopus.Core.Features.EphemeralEnvironments
{
    /// <summary>
    /// Handles ConfigureEphemeralEnvironmentsBffCommand through the mediator pipeline; the stores
    /// it writes to and the commands it sends via the mediator make up all of its side effects.
    /// </summary>
    public class ConfigureEphemeralEnvironmentsBffCommandHandler : IHandleCommand<ConfigureEphemeralEnvironmentsBffCommand, ConfigureEphemeralEnvironmentsBffResponse>
    {
        /// <summary>
        /// Supplies the parent environment and ephemeral lifecycle pair for the project's space,
        /// either creating them or cloning them according to the selection.
        /// </summary>
        private readonly ParentEnvironmentCreator parentEnvironmentCreator;
        private readonly IMediator mediator;
        private readonly IDocumentStore<Project, string> projectStore;
        private readonly IDocumentStore<Channel, string> channelStore;
        private readonly IReadOnlyDocumentStore<EphemeralEnvironmentLifecycle, string> lifecycleStore;
        private readonly IDocumentStore<Runbook, RunbookIdentifier> runbookStore;
        private readonly IDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessStore;
        /// <summary>
        /// Shared per-transaction state; setting a commit message here labels the Git writes made
        /// by the runbook commands sent in the same command.
        /// </summary>
        private readonly IGitTransactionMetadata gitTransactionMetadata;
        /// <summary>
        /// Used only when a new Git branch is requested, to resolve the default branch and any
        /// existing branch before deciding whether to create one.
        /// </summary>
        private readonly IGitRepositoryFactory gitRepositoryFactory;

        public ConfigureEphemeralEnvironmentsBffCommandHandler(ParentEnvironmentCreator parentEnvironmentCreator,
            IMediator mediator,
            IDocumentStore<Project, string> projectStore,
            IDocumentStore<Channel, string> channelStore,
            IReadOnlyDocumentStore<EphemeralEnvironmentLifecycle, string> lifecycleStore,
            IDocumentStore<Runbook, RunbookIdentifier> runbookStore,
            IDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessStore,
            IGitTransactionMetadata gitTransactionMetadata,
            IGitRepositoryFactory gitRepositoryFactory)
        {
            this.parentEnvironmentCreator = parentEnvironmentCreator;
            this.mediator = mediator;
            this.projectStore = projectStore;
            this.channelStore = channelStore;
            this.lifecycleStore = lifecycleStore;
            this.runbookStore = runbookStore;
            this.runbookProcessStore = runbookProcessStore;
            this.gitTransactionMetadata = gitTransactionMetadata;
            this.gitRepositoryFactory = gitRepositoryFactory;
        }

        /// <summary>
        /// The order is fixed: the duplicate check runs before any write, the lifecycle must exist
        /// before the channel can take its parent environment id, and runbooks are attached last.
        /// The response carries the channel name actually used, which may be a suffixed variant
        /// when the base name is already taken.
        /// </summary>
        public async Task<ConfigureEphemeralEnvironmentsBffResponse> Handle(ConfigureEphemeralEnvironmentsBffCommand command, CancellationToken cancellationToken)
        {
            // Loads the project once; the same instance is mutated and saved by the later steps,
            // so they all see each other's changes to it.
            var project = await projectStore.GetAsync(command.ProjectId.Value, cancellationToken);
            
            await EnsureEphemeralEnvironmentsAreNotAlreadyConfigured(project, cancellationToken);
            var lifecycle = await GetOrCreateParentEnvironmentAndReturnLifecycle(project, command.ParentEnvironment, cancellationToken);
            var channelResource = await CreateEphemeralEnvironmentChannel(project, lifecycle, command.EphemeralEnvironmentNameTemplate, command.AutomaticEphemeralEnvironmentDeployments, cancellationToken);

            await ConfigureRunbooks(command, project, cancellationToken);

            return new ConfigureEphemeralEnvironmentsBffResponse(channelResource.Name);
        }
        
        /// <summary>
        /// Fails with a DomainException when any channel of type EphemeralEnvironment already
        /// belongs to the project, so a repeated call creates nothing new.
        /// </summary>
        async Task EnsureEphemeralEnvironmentsAreNotAlreadyConfigured(Project project, CancellationToken cancellationToken)
        {
            var configuredLifecyclesAndChannels = await channelStore.Query()
                .Where(c => c.ProjectId == project.Id.ToProjectId() && c.Type == ChannelType.EphemeralEnvironment)
                .AnyAsync(cancellationToken);

            // block this entire operation. As in, we may pick different names on the second invocation and make it worse.
            if (configuredLifecyclesAndChannels)
            {
                throw new DomainException($"Project {project.Name} is already configured for ephemeral environments.");
            }
        }
        
        /// <summary>
        /// The project is saved here, immediately after the lifecycle id is added to
        /// IncludedLifecycles and before the channel is created; the parent environment returned
        /// alongside the lifecycle is not used in this method.
        /// </summary>
        async Task<EphemeralEnvironmentLifecycle> GetOrCreateParentEnvironmentAndReturnLifecycle(Project project, ParentEnvironmentSelection parentEnvironmentSelection, CancellationToken cancellationToken)
        {
            var (parentEnvironment, lifecycle) = await parentEnvironmentCreator.CreateOrClone(project.SpaceId, parentEnvironmentSelection, cancellationToken);
            project.IncludedLifecycles.Add(lifecycle.Id);
            await projectStore.Update(project, cancellationToken);
            return lifecycle;
        }
        
        /// <summary>
        /// The channel gets the lifecycle's ParentEnvironmentId, the raw name template and the
        /// automatic-deployment flag, and is created through the mediator rather than written to
        /// the store directly.
        /// </summary>
        async Task<ChannelResource> CreateEphemeralEnvironmentChannel(Project project, EphemeralEnvironmentLifecycle lifecycle, string? nameTemplate, bool? automaticEphemeralEnvironmentDeployments, CancellationToken cancellationToken)
        {
            var channelName = await GetUniqueEphemeralEnvironmentChannelNameForProject(project, cancellationToken);
            
            var createChannelCommand = new CreateChannelCommand(project.SpaceId, project.Id.ToProjectId(), channelName)
            {
                EphemeralEnvironmentNameTemplate = nameTemplate,
                ParentEnvironmentId = lifecycle.ParentEnvironmentId,
                Type = ChannelTypes.EphemeralEnvironment,
                AutomaticEphemeralEnvironmentDeployments = automaticEphemeralEnvironmentDeployments
            };

            // Null only for a blank template; a template with no custom field placeholders still
            // yields an empty list, which is assigned.
            var customFieldDefinitions = BuildCustomFieldDefinitionsFromTemplate(nameTemplate);
            if (customFieldDefinitions is not null)
            {
                createChannelCommand.CustomFieldDefinitions = customFieldDefinitions;
            }

            var createChannelResponse = await mediator.Do<CreateChannelCommand, CreateChannelResponse>(createChannelCommand, cancellationToken);
            return createChannelResponse.Channel;
        }
        
        /// <summary>
        /// Collects the names of every channel in the project and picks the first variant of
        /// "Ephemeral Environments" not among them, comparing case-insensitively, so an existing
        /// "ephemeral environments" channel also counts as taken and forces a "-{0}" suffix.
        /// </summary>
        async Task<string> GetUniqueEphemeralEnvironmentChannelNameForProject(Project project, CancellationToken cancellationToken)
        {
            var existingProjectChannelNames = await channelStore.Query()
                .Where(c => c.ProjectId.Value == project.Id)
                .Select(c => c.Name)
                .ToListAsync(cancellationToken);
            var channelName = "Ephemeral Environments".UniquifyString(n => existingProjectChannelNames.Contains(n, StringComparer.OrdinalIgnoreCase), "-{0}");

            return channelName;
        }

        /// <summary>
        /// Records the runbook ids before changing anything so the project is saved only when an id
        /// actually changes. A null selection clears the corresponding runbook on the project.
        /// </summary>
        async Task ConfigureRunbooks(ConfigureEphemeralEnvironmentsBffCommand command, Project project, CancellationToken cancellationToken)
        {
            var preExistingProvisioningRunbookIdOnProject = project.ProvisioningRunbookId;
            var preExistingDeprovisioningRunbookIdOnProject = project.DeprovisioningRunbookId;
            bool createdProvisioningRunbook = false;
            bool createdDeprovisioningRunbook = false;
            if (command.ProvisioningRunbook is not null)
            {
                // The flag is true only when a runbook was newly created, which later decides the
                // Git commit message.
                var (provisioningRunbook, needsToCreateProvisioningRunbook) = await GetOrCreateRunbook(project, command.ProvisioningRunbook, command.RunbooksBranch, cancellationToken);
                createdProvisioningRunbook = needsToCreateProvisioningRunbook;
                project.ChangeProvisioningRunbook(provisioningRunbook);
            }
            else
            {
                // Handle the case of they turned off and on again
                project.ChangeProvisioningRunbook(null);
            }
            
            if (command.DeprovisioningRunbook is not null)
            {
                var (deProvisioningRunbook, needsToCreateDeprovisioningRunbook) = await GetOrCreateRunbook(project, command.DeprovisioningRunbook, command.RunbooksBranch, cancellationToken);
                createdDeprovisioningRunbook = needsToCreateDeprovisioningRunbook;
                project.ChangeDeprovisioningRunbook(deProvisioningRunbook);
            }
            else
            {
                // Handle the case of they turned off and on again
                project.ChangeDeprovisioningRunbook(null);
            }

            // A commit message is set only when at least one runbook was created; selecting
            // existing runbooks in a Git project leaves the message untouched.
            if (IsGitRunbookProject(project, out var _))
            {
                if (createdProvisioningRunbook && createdDeprovisioningRunbook)
                {
                    gitTransactionMetadata.SetCommitMessage("Create provisioning and deprovisioning runbooks for ephemeral environments");
                }
                else if(createdProvisioningRunbook)
                {
                    gitTransactionMetadata.SetCommitMessage("Create provisioning runbook for ephemeral environments");
                }
                else if(createdDeprovisioningRunbook)
                {
                    gitTransactionMetadata.SetCommitMessage("Create deprovisioning runbook for ephemeral environments");
                }
            }
            
            // Only update the project if the runbook ids have changed
            if (project.ProvisioningRunbookId != preExistingProvisioningRunbookIdOnProject || project.DeprovisioningRunbookId != preExistingDeprovisioningRunbookIdOnProject)
            {
                // For example, re-selecting the runbooks already attached, or clearing ones that
                // were already null, leaves both ids equal and skips this save.
                await projectStore.Update(project, cancellationToken);
            }
        }

        /// <summary>
        /// Requires exactly one of a non-whitespace NewName or a non-null ExistingId. For example,
        /// NewName "  " with no ExistingId counts as neither and throws the first exception; both
        /// supplied throws the second.
        /// </summary>
        async Task<(Runbook runbook, bool createdNewRunbook)> GetOrCreateRunbook(Project project, RunbookSelection runbookSelection, string? branch, CancellationToken cancellationToken)
        {
            var hasNewName = !string.IsNullOrWhiteSpace(runbookSelection.NewName);
            var hasExistingId = runbookSelection.ExistingId is not null;

            if (!hasNewName && !hasExistingId)
            {
                throw new DomainException("Either a new runbook name or an existing runbook id must be supplied.");
            }

            if (hasNewName && hasExistingId)
            {
                throw new DomainException("Cannot specify both a new runbook name or an existing runbook id.");
            }

            if (hasNewName)
            {
                var newRunbook = await CreateRunbook(project, runbookSelection.NewName!, branch, cancellationToken);
                return (newRunbook, true);
            }

            var existingRunbook = await GetExistingRunbook(project, runbookSelection.ExistingId!, cancellationToken);
            return (existingRunbook, false);
        }

        /// <summary>
        /// For Git runbook projects the runbook is written to a branch and read back by its Git id.
        /// Otherwise it is created in the database, given the hello-world step, snapshotted, and
        /// the snapshot is published.
        /// </summary>
        async Task<Runbook> CreateRunbook(Project project, string runbookName, string? newBranchName, CancellationToken cancellationToken)
        {
            // The project should already be pointing at the new branch. CreateRunbook* don't create them, but they will write to
            // them if they already exist. See comment "When a project is set to use Config-as-Code all versioned resources implicitly include..."
            // in MigrateDefaultVariableSetVersionedResourcesIfRequiredCommandHandler
            if (IsGitRunbookProject(project, out var gitPersistenceSettings))
            {
                // A blank branch name means the default branch; any other name is reused or
                // created from the default branch before anything is written.
                var branch = string.IsNullOrWhiteSpace(newBranchName)
                    ? gitPersistenceSettings.DefaultBranch
                    : await CreateBranchFromDefaultBranch(project, newBranchName, cancellationToken);

                // This creates the runbook and attaches it to the branch it was created in
                var createRunbookCommand = new CreateRunbookInGitCommandV2(project.SpaceId, project.Id.ToProjectId(), runbookName, branch.ToCanonicalName().ToGitUnknownRef());
                // The response supplies both the slug used to address the process and the id used
                // to read the runbook back.
                var createRunbookResponse = await mediator.Do<CreateRunbookInGitCommandV2, CreateRunbookInGitResponseV2>(createRunbookCommand, cancellationToken);

                // Modify the process in Git, to include the steps.
                var modifyProcessInGitCommand = new ModifyRunbookProcessInGitCommand(
                    createRunbookResponse.Slug,
                    project.SpaceId,
                    projectId: project.Id.ToProjectId(),
                    version: 0,
                    steps: new List<DeploymentStepResource>(1) { HelloWorldStep() },
                    gitRef: branch.Value.ToGitUnknownRef());
                // Replaces the process at version 0 with a single hello-world step on the same
                // branch the runbook was created on.
                await mediator.Do<ModifyRunbookProcessInGitCommand, ModifyRunbookProcessInGitResponse>(modifyProcessInGitCommand, cancellationToken);

                // Reads the runbook back through the store using the branch it was written to, so
                // the caller gets the stored entity rather than the command response.
                return await runbookStore.GetAsync(new RunbookGitId(project.Id.ToProjectId(), branch, createRunbookResponse.Id.Value), cancellationToken);
            }

            // Create the runbook
            var createRunbookInDatabaseCommand = new CreateRunbookInDatabaseCommandV2(project.SpaceId, project.Id.ToProjectId(), runbookName);
            // Database path: taken when persistence settings are not Git or runbooks have not been
            // converted to Git.
            var response = await mediator.Do<CreateRunbookInDatabaseCommandV2, CreateRunbookInDatabaseResponseV2>(createRunbookInDatabaseCommand, cancellationToken);

            // Loaded now because the process modification below needs the runbook's
            // RunbookProcessId and legacy id.
            var runbook = await runbookStore.GetAsync(new RunbookDatabaseId(response.Id.Value), cancellationToken);

            // Edit the process, to add a step
            var modifyProcessCommand = new ModifyRunbookProcessInDatabaseCommand()
            {
                Id = runbook.RunbookProcessId,
                SpaceId = project.SpaceId,
                ProjectId = project.Id.ToProjectId(),
                RunbookId = runbook.Id.ToLegacyStringId(),
            };
            // The command starts with an empty step list, so after this line the process holds
            // exactly the hello-world step.
            modifyProcessCommand.Steps.Add(HelloWorldStep());
            await mediator.Do<ModifyRunbookProcessInDatabaseCommand, ModifyRunbookProcessInDatabaseResponse>(modifyProcessCommand, cancellationToken);

            // Create snapshot
            var createSnapshotCommand = new CreateRunbookSnapshotCommand(project.SpaceId, project.Id.ToProjectId(), response.Id, $"Snapshot {RandomStringGenerator.Generate(6)}");
            // The snapshot name is "Snapshot " followed by six random characters.
            var createSnapshotResponse = await mediator.Do<CreateRunbookSnapshotCommand, CreateRunbookSnapshotResponse>(createSnapshotCommand, cancellationToken);

            // Retrieve and publish the snapshot
            runbook.ChangePublishedRunbookSnapshotId(createSnapshotResponse.Resource.Id);
            // Publishing here means a runbook created by this path would pass the
            // published-snapshot check in GetExistingRunbook.
            await runbookStore.Update(runbook, cancellationToken);

            return runbook;
        }

        /// <summary>
        /// Builds a step with one Octopus.Script action that runs on the server with an inline
        /// PowerShell body; the "\n" in the literal puts the second sentence on its own line of the
        /// script.
        /// </summary>
        internal static DeploymentStepResource HelloWorldStep()
        {
            return new()
            {
                Name = "Hello, World!",
                Actions =
                {
                    new DeploymentActionResource
                    {
                        Name = "Hello, World!",
                        ActionType = "Octopus.Script",
                        Properties =
                        {
                            { SpecialVariables.Action.RunOnServer, "true" },
                            { SpecialVariables.Action.Script.ScriptBody, new PropertyValueResource("Write-Host 'Hello, World!\nReplace this step with your own runbook steps.'")},
                            { SpecialVariables.Action.Script.ScriptSource, "Inline" },
                            { SpecialVariables.Action.Script.Syntax, "PowerShell" }
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Resolves the default branch and looks up the requested branch. An existing branch is
        /// reused only if it is a branch pointing at the same commit as the default branch;
        /// otherwise it throws. When the branch is absent, it is created from the default branch
        /// via the mediator and its canonical name is converted back to a GitBranch.
        /// </summary>
        async Task<GitBranch> CreateBranchFromDefaultBranch(Project project, string newBranchName, CancellationToken cancellationToken)
        {
            if (!IsGitRunbookProject(project, out var gitSettings))
            {
                // Guard for direct callers; CreateRunbook only calls this after its own Git check
                // has passed.
                throw new InvalidOperationException("Project must be a Git project to create a new branch.");
            }
            
            // Create branch using the git repository API if it doesn't already exist
            var repository = await gitRepositoryFactory.GetOrCreate(gitSettings, cancellationToken);
            var defaultBranch = await repository.ResolveGitRef(gitSettings.DefaultBranch.ToCanonicalName(), cancellationToken);
            var existingBranch = await repository.ResolveGitRefOrNull(newBranchName.ToGitBranch().ToCanonicalName(), cancellationToken);
            if (existingBranch is not null)
            {
                // For example, a branch named "ephemeral" created earlier and still at the default
                // branch's commit is returned unchanged; once it has a commit the default branch
                // lacks, the targets differ and the DomainException is thrown.
                if (defaultBranch.Target == existingBranch.Target && existingBranch.Reference is GitBranch branch)
                {
                    return branch;
                }
                else
                {
                    throw new DomainException($"A branch with the name '{newBranchName}' already exists.");
                }
            }
            var createBranchCommand = new CreateBranchCommandV2(project.SpaceId, project.Id.ToProjectId(), newBranchName, gitSettings.DefaultBranch);
            var createBranchResponse = await mediator.Do<CreateBranchCommandV2, CreateBranchResponseV2>(createBranchCommand, cancellationToken);
            return createBranchResponse.Resource.CanonicalName.ToGitBranch();
        }
        
        /// <summary>
        /// For Git runbook projects the runbook is always looked up on the default branch,
        /// regardless of any branch named in the command. For database runbooks it must already
        /// have a published snapshot.
        /// </summary>
        async Task<Runbook> GetExistingRunbook(Project project, RunbookId runbookId, CancellationToken cancellationToken)
        {
            // Validate the runbook exists in the correct location.
            if (IsGitRunbookProject(project, out var gitSettings))
            {
                // Throws from the store if no runbook with that id exists on the default branch,
                // which is how the location is validated.
                return await runbookStore.GetAsync( new RunbookGitId(project.Id.ToProjectId(), gitSettings.DefaultBranch, runbookId.Value), cancellationToken);
            }
            
            var runbook = await runbookStore.GetAsync( new RunbookDatabaseId(runbookId.Value), cancellationToken);
            if (runbook.PublishedRunbookSnapshotId == null)
            {
                throw new DomainException("Runbook must have a published snapshot");
            }
           
            return runbook;
        }

        /// <summary>
        /// True only when persistence is Git and the conversion state says runbooks are in Git; a
        /// Git project whose runbooks have not been converted is treated as a database project.
        /// NotNullWhen lets callers use gitSettings without a null check after a true result.
        /// </summary>
        static bool IsGitRunbookProject(Project project, [NotNullWhen(true)] out GitPersistenceSettings? gitSettings)
        {
            if (project.PersistenceSettings is GitPersistenceSettings { ConversionState.RunbooksAreInGit: true } settings)
            {
                gitSettings = settings;
                return true;
            }

            gitSettings = null;
            return false;
        }

        /// <summary>
        /// Matches placeholders such as "#{Octopus.Release.CustomFields[ PR Number ]}",
        /// case-insensitively. The lazy field group with surrounding \s* captures "PR Number"
        /// without the padding, and a field name cannot contain "]".
        /// </summary>
        static readonly Regex ReleaseCustomFieldRegex = new(@"#{Octopus\.Release\.CustomFields\[\s*(?<field>[^\]]+?)\s*\]}", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Returns null for a null or blank template and otherwise a list, possibly empty, with one
        /// definition per distinct field name and an empty description.
        /// </summary>
        internal static List<ChannelCustomFieldDefinitionResource>? BuildCustomFieldDefinitionsFromTemplate(string? nameTemplate)
        {
            if (string.IsNullOrWhiteSpace(nameTemplate))
            {
                return null;
            }

            var definitions = new List<ChannelCustomFieldDefinitionResource>();

            foreach (var fieldName in ExtractReleaseCustomFieldNames(nameTemplate))
            {
                definitions.Add(new ChannelCustomFieldDefinitionResource
                {
                    FieldName = fieldName,
                    Description = string.Empty
                });
            }

            return definitions;
        }

        static IEnumerable<string> ExtractReleaseCustomFieldNames(string template)
        {
            // Case-insensitive set, so "Branch" and "branch" in the same template produce a single
            // definition, keeping the first spelling seen.
            var fieldNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Match match in ReleaseCustomFieldRegex.Matches(template))
            {
                // A placeholder like "[ ]" lets the regex capture a lone space as the field, which
                // Trim empties, so it is skipped below.
                var value = match.Groups["field"].Value.Trim();
                if (!string.IsNullOrEmpty(value))
                {
                    fieldNames.Add(value);
                }
            }

            return fieldNames;
        }
    }
}
