/*
 * Publishes a new project template version from the template's state at a Git ref on the fixed
 * platform hub connection. Handle checks the feature toggle and licence, parses the requested
 * semantic version and resolves the ref. It then loads the template, its deployment process,
 * parameters and variables at that ref. The deployment process must have at least one element,
 * pass the document validator and have every process template usage match a stored process
 * template version. Only then is a ProjectTemplateVersion built from these pieces, the ref's
 * target commit and the current UTC time, added to the version store and returned as a resource.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Model;
using Octopus.Core.Model.Configuration.PlatformHubConnection;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Model.ProjectTemplates.Snapshot;
using Octopus.Core.Persistence;
using Octopus.Core.Resources.ProjectTemplates;
using Octopus.Core.Validation;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Git;
using Octopus.Time;
using Octopus.Versioning.Semver;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace Octopus.Core.Features.ProjectTemplates
{
    /// <summary>
    /// Handles the publish command; the version store is its only writable dependency, and the
    /// other stores are only read.
    /// </summary>
    public class PublishProjectTemplateCommandHandler : IHandleCommand<PublishProjectTemplateCommand, PublishProjectTemplateResponse>
    {
        private readonly ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle;
        private readonly IReadOnlyDocumentStore<ProjectTemplate, ProjectTemplateIdentifier> projectTemplateDocumentStore;
        private readonly IReadOnlyDocumentStore<ProjectTemplateDeploymentProcess, ProjectTemplateDeploymentProcessIdentifier> projectTemplateDeploymentProcessDocumentStore;
        private readonly IDocumentStore<ProjectTemplateVersion, ProjectTemplateVersionId> projectTemplateVersionDocumentStore;
        private readonly IReadOnlyDocumentStore<ProjectTemplateParameterSet, ProjectTemplateParameterSetIdentifier> projectTemplateParameterSetDocumentStore;
        private readonly IReadOnlyDocumentStore<ProjectTemplateVariableSet, ProjectTemplateVariableSetIdentifier> projectTemplateVariableSetDocumentStore;
        private readonly IPlatformHubConnectionConfigurationStore platformHubConnectionConfigurationDocumentStore;
        private readonly IGitRepositoryFactory repositoryFactory;
        private readonly IClock clock;
        private readonly IGitRefResolver gitRefResolver;
        private readonly IDocumentValidator<ProjectTemplateDeploymentProcess> projectTemplateDeploymentProcessValidator;
        private readonly IReadOnlyDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> processTemplateVersionDocumentStore;
        private readonly ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker;
        /// <summary>
        /// Every Git ref in this handler is resolved against this one connection id, not one taken
        /// from the command.
        /// </summary>
        private readonly PlatformHubConnectionId platformHubConnectionId = "platformhubconnection".ToPlatformHubConnectionId();

        public PublishProjectTemplateCommandHandler(
            ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle,
            IReadOnlyDocumentStore<ProjectTemplate, ProjectTemplateIdentifier> projectTemplateDocumentStore,
            IReadOnlyDocumentStore<ProjectTemplateDeploymentProcess, ProjectTemplateDeploymentProcessIdentifier> projectTemplateDeploymentProcessDocumentStore,
            IDocumentStore<ProjectTemplateVersion, ProjectTemplateVersionId> projectTemplateVersionDocumentStore,
            IReadOnlyDocumentStore<ProjectTemplateParameterSet, ProjectTemplateParameterSetIdentifier> projectTemplateParameterSetDocumentStore,
            IReadOnlyDocumentStore<ProjectTemplateVariableSet, ProjectTemplateVariableSetIdentifier> projectTemplateVariableSetDocumentStore,
            IPlatformHubConnectionConfigurationStore platformHubConnectionConfigurationDocumentStore,
            IGitRepositoryFactory repositoryFactory,
            IClock clock,
            IGitRefResolver gitRefResolver,
            IDocumentValidator<ProjectTemplateDeploymentProcess> projectTemplateDeploymentProcessValidator,
            IReadOnlyDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> processTemplateVersionDocumentStore,
            ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker)
        {
            this.projectTemplatesFeatureToggle = projectTemplatesFeatureToggle;
            this.projectTemplateDocumentStore = projectTemplateDocumentStore;
            this.projectTemplateDeploymentProcessDocumentStore = projectTemplateDeploymentProcessDocumentStore;
            this.projectTemplateVersionDocumentStore = projectTemplateVersionDocumentStore;
            this.projectTemplateParameterSetDocumentStore = projectTemplateParameterSetDocumentStore;
            this.projectTemplateVariableSetDocumentStore = projectTemplateVariableSetDocumentStore;
            this.platformHubConnectionConfigurationDocumentStore = platformHubConnectionConfigurationDocumentStore;
            this.repositoryFactory = repositoryFactory;
            this.clock = clock;
            this.gitRefResolver = gitRefResolver;
            this.projectTemplateDeploymentProcessValidator = projectTemplateDeploymentProcessValidator;
            this.processTemplateVersionDocumentStore = processTemplateVersionDocumentStore;
            this.projectTemplatesLicenseChecker = projectTemplatesLicenseChecker;
        }
        public async Task<PublishProjectTemplateResponse> Handle(PublishProjectTemplateCommand command, CancellationToken cancellationToken)
        {
            // When the toggle is off, the caller gets a not-found error instead of a
            // feature-specific one.
            if (!await projectTemplatesFeatureToggle.IsEnabled(cancellationToken))
            {
                throw new EntityNotFoundException("Project templates feature toggle is not enabled.");
            }

            // The licence check runs before any version parsing, id allocation or store read.
            projectTemplatesLicenseChecker.CheckProjectTemplates();

            // TryParseStrict returns null for input it rejects, and that null becomes a
            // DomainException quoting the raw command value.
            var semverVersion = SemVerFactory.TryParseStrict(command.Version) ?? throw new DomainException("Invalid semantic version format: " + command.Version);

            // This id is allocated before the ref and documents are checked, and the version
            // stored at the end is saved under it.
            var versionId = await projectTemplateVersionDocumentStore.AllocateId(cancellationToken);

            // Later lookups key on the resolved ref, so a null result is rejected at once.
            var gitRef = await gitRefResolver.Resolve(platformHubConnectionId, command.GitRef, cancellationToken);

            if (gitRef == null)
            {
                throw new DomainException("Cannot create a project template version without a Git reference");
            }

            // The template document is read with GetAsync, while the parameter set, variable sets
            // and deployment process use GetOrNullAsync, whose null results are handled further
            // down.
            var projectTemplateIdentifier = new ProjectTemplateIdentifier(gitRef, command.Slug);
            var projectTemplate = await projectTemplateDocumentStore.GetAsync(projectTemplateIdentifier, cancellationToken);

            // The named ref is turned into its current commit, so the stored version records both
            // the ref name and the exact commit it was published from.
            var gitCommit = await GetGitCommit(gitRef, cancellationToken);

            var publishedDate = clock.GetUtcTime();

            var projectTemplateDeploymentProcess = await LoadProjectTemplateDeploymentProcess(command.Slug, gitRef, cancellationToken);

            // A missing deployment process and one with no ordered elements fail with the same
            // message, before any validator runs.
            if (projectTemplateDeploymentProcess == null || !projectTemplateDeploymentProcess.GetOrderedProcessElements().Any())
            {
                throw new DomainException("Cannot publish a project template without deployment steps. Please add at least one deployment step to the template before publishing.");
            }

            // Document validation runs before the process template lookups, so structural errors
            // are reported without reading the process template store.
            var validationResult = await projectTemplateDeploymentProcessValidator.ValidateAsync(projectTemplateDeploymentProcess, cancellationToken);
            if (!validationResult.IsValid)
            {
                throw new DomainValidationException(validationResult);
            }
            // This throws if any process template usage has no matching version or fails the step
            // validator, so nothing is written in that case.
            await ValidateProcessTemplateUsages(projectTemplateDeploymentProcess, cancellationToken);

            // The steps, usages and process order are turned into lists before being passed to
            // ProjectTemplateVersion.Create.
            var steps = projectTemplateDeploymentProcess.Steps.ToList();
            var processTemplateUsages = projectTemplateDeploymentProcess.ProcessTemplateUsages.ToList();
            var processOrder = projectTemplateDeploymentProcess.ProcessOrder.ToList();

            var projectTemplateParameters = await LoadProjectTemplateParameters(command.Slug, gitRef, cancellationToken);
            // The raw command version string, not the parsed semver, is passed on, so the
            // contributed version variable keeps the text exactly as sent.
            var variables = await LoadProjectTemplateVariables(command.Slug, command.Version, gitRef, cancellationToken);

            // Null release notes are stored as an empty string; every other value is taken as
            // loaded or computed above.
            var newProjectTemplateVersion = ProjectTemplateVersion.Create(
                versionId,
                gitRef.Value.ToGitNamedRef(),
                gitCommit,
                semverVersion,
                publishedDate,
                command.ReleaseNotes ?? string.Empty,
                projectTemplate,
                steps,
                processTemplateUsages,
                processOrder,
                projectTemplateParameters,
                variables
            );

            // This Add is the only write in the handler; every earlier step only reads or
            // validates.
            await projectTemplateVersionDocumentStore.Add(newProjectTemplateVersion, cancellationToken);

            return new PublishProjectTemplateResponse(newProjectTemplateVersion.ToProjectTemplateVersionResource());
        }

        /// <summary>
        /// Reads the platform hub persistence settings, gets or creates the repository for them,
        /// resolves the ref there and returns the commit it targets.
        /// </summary>
        async Task<GitCommit> GetGitCommit(GitRef gitRef, CancellationToken cancellationToken)
        {
            var persistenceSettings = await platformHubConnectionConfigurationDocumentStore.GetPersistenceSettingsAsync(cancellationToken);
            // A null or empty repository URL stops the publish here with
            // InvalidOperationException, before any repository is opened.
            if (string.IsNullOrEmpty(persistenceSettings.Url))
            {
                throw new InvalidOperationException("No Git persistence settings configured for the Platform Hub");
            }

            var repository = await repositoryFactory.GetOrCreate(persistenceSettings, cancellationToken);
            var resolvedRef = await repository.ResolveGitRef(gitRef.Value, cancellationToken);
            return resolvedRef.Target;
        }

        /// <summary>
        /// When no parameter set exists at the ref, an empty list is returned, so templates without
        /// parameters can still be published.
        /// </summary>
        async Task<IReadOnlyList<ProjectTemplateParameter>> LoadProjectTemplateParameters(ProjectTemplateSlug projectTemplateSlug, GitRef gitRef, CancellationToken cancellationToken)
        {
            var parameterSetIdentifier = new ProjectTemplateParameterSetIdentifier(projectTemplateSlug, gitRef);
            var parameterSet = await projectTemplateParameterSetDocumentStore.GetOrNullAsync(parameterSetIdentifier, cancellationToken);
            return parameterSet?.Parameters ?? new List<ProjectTemplateParameter>();
        }

        /// <summary>
        /// Builds the variables stored on the version by combining two variables contributed by the
        /// handler with the template's own variable sets.
        /// </summary>
        async Task<ReadOnlyVariableCollection> LoadProjectTemplateVariables(ProjectTemplateSlug projectTemplateSlug, string version, GitRef gitRef, CancellationToken cancellationToken)
        {
            // The local set is keyed by slug and Git ref, so it reflects the template's variables
            // at the ref being published.
            var localVariableSetIdentifier = new ProjectTemplateVariableSetGitId(projectTemplateSlug, gitRef);
            var localVariables = await projectTemplateVariableSetDocumentStore.GetOrNullAsync(localVariableSetIdentifier, cancellationToken);

            // The global set is keyed by slug only, so the same set is read whatever ref is being
            // published.
            var globalVariableSetIdentifier = new ProjectTemplateVariableSetDatabaseId(projectTemplateSlug);
            var globalVariables = await projectTemplateVariableSetDocumentStore.GetOrNullAsync(globalVariableSetIdentifier, cancellationToken);

            // The contributed variables come first in the result, and the template's variables are
            // appended after them.
            var result = GetProjectTemplateContributedVariables(version, gitRef);
            // When both sets exist, local variables come before global ones in the result, for
            // example two local and one global variable give five entries in all.
            result.AddRange(localVariables?.Variables.Concat(globalVariables?.Variables ?? new ReadOnlyVariableCollection()) ?? new ReadOnlyVariableCollection());
            return result.AsReadOnly();
        }

        /// <summary>
        /// Returns a new mutable collection holding the template version and Git ref as special
        /// deployment variables.
        /// </summary>
        VariableCollection GetProjectTemplateContributedVariables(string version, GitRef gitRef)
        {
            return new VariableCollection
            {
                new VariableDeclaration(SpecialVariables.Deployment.ProjectTemplate.Version, new PropertyValue(version, false), null, null),
                new VariableDeclaration(SpecialVariables.Deployment.ProjectTemplate.GitRef, new PropertyValue(gitRef.Value, false), null, null)
            };
        }

        /// <summary>
        /// Returns null when no deployment process exists at the ref, and Handle turns that into
        /// the no-deployment-steps error.
        /// </summary>
        async Task<ProjectTemplateDeploymentProcess> LoadProjectTemplateDeploymentProcess(ProjectTemplateSlug projectTemplateSlug, GitRef gitRef, CancellationToken cancellationToken)
        {
            var identifier = new ProjectTemplateDeploymentProcessIdentifier(projectTemplateSlug, gitRef);
            return await projectTemplateDeploymentProcessDocumentStore.GetOrNullAsync(identifier, cancellationToken);
        }

        /// <summary>
        /// Checks each process template usage against the stored process template versions, then
        /// runs the shared step validator over all usages together.
        /// </summary>
        async Task ValidateProcessTemplateUsages(ProjectTemplateDeploymentProcess deploymentProcess, CancellationToken cancellationToken)
        {
            var processTemplateUsages = deploymentProcess.ProcessTemplateUsages;
            // Without usages there is nothing to look up, so the method returns before reading the
            // store.
            if (processTemplateUsages.Count == 0)
            {
                return;
            }

            var processTemplateStepReferences = new List<ProcessTemplateStepReference>();
            foreach (var ptu in processTemplateUsages)
            {
                // Finds the latest process template version whose version satisfies the usage's
                // upgrade constraint mask.
                var processTemplateVersion = await processTemplateVersionDocumentStore.GetLatestByVersionMaskOrDefault(ptu.ProcessTemplateSlug, ptu.UpgradeConstraint.VersionMask, cancellationToken, true);
                if (processTemplateVersion == null)
                {
                    // The exception is raised for the first usage with no matching version, and
                    // later usages are not looked up.
                    throw new ProcessTemplateNotFoundException(ptu.Name);
                }

                // Each reference pairs the found version with the deployment step mapped from the
                // usage, in the same order as the usages.
                processTemplateStepReferences.Add(new ProcessTemplateStepReference(processTemplateVersion, ProcessStepMapper.MapProcessTemplateUsageToDeploymentStep(ptu)));
            }

            var templateParameterValidationContext = new TemplateParameterValidationContext(true, true);
            // Runs only after every usage has found a version, so the validator always gets one
            // reference for each usage.
            ProcessTemplateStepValidator.ValidateProcessTemplateUsages(
                processTemplateUsages,
                processTemplateStepReferences,
                templateParameterValidationContext,
                true
            );
        }
    }
}
