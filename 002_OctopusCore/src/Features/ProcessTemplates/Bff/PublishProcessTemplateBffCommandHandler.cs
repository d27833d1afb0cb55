/*
 * Publishes a snapshot of a process template as a new version record. After the toggle and license
 * checks, it allocates a version id and resolves the command's git ref through a fixed Platform
 * Hub connection id. It then loads the template at that ref by slug and rejects unsupported action
 * types and validation errors. Next it looks up the commit the ref points to in the Platform Hub
 * repository. The template's name, slug, description, steps, parameters and icon are copied into a
 * ProcessTemplateVersion, together with the ref, commit, requested version, pre-release flag and
 * current UTC time. That version is added and read back to build the response.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Persistence;
using Octopus.Core.Validation;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Git;
using Octopus.Time;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;

namespace Octopus.Core.Features.ProcessTemplates.Bff
{
    public class PublishProcessTemplateBffCommandHandler(BlueprintsFeatureToggle blueprintsFeatureToggle,
                                                         IDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> processTemplateVersionDocumentStore,
                                                         Model.Configuration.PlatformHubConnection.IPlatformHubConnectionConfigurationStore platformHubConnectionConfigurationDocumentStore,
                                                         IGitRepositoryFactory repositoryFactory,
                                                         IReadOnlyDocumentStore<ProcessTemplate, ProcessTemplateIdentifier> processTemplateDocumentStore,
                                                         IClock clock,
                                                         IGitRefResolver gitRefResolver,
                                                         ICreateProcessTemplateVersionResourceFromProcessTemplateVersion processTemplateVersionResourceCreator,
                                                         ProcessTemplatesLicenseChecker processTemplatesLicenseChecker,
                                                         IDocumentValidator<ProcessTemplate> processTemplateValidator)
        : IHandleCommand<PublishProcessTemplateBffCommand, PublishProcessTemplateBffResponse>
    {
        public async Task<PublishProcessTemplateBffResponse> Handle(PublishProcessTemplateBffCommand command, CancellationToken cancellationToken)
        {
            if (!await blueprintsFeatureToggle.IsEnabled(cancellationToken))
            {
                // Because we are hiding the feature behind a flag, we need to return a 404 when the feature is not enabled
                throw new EntityNotFoundException("Blueprints toggle");
            }

            processTemplatesLicenseChecker.CheckProcessTemplates();

            // The id is allocated before any of the checks below. It is used both to create the
            // version and to read it back after Add.
            var versionId = await processTemplateVersionDocumentStore.AllocateId(cancellationToken);

            // Every publish resolves refs with this same connection id. The repository used for
            // the commit lookup comes separately from the stored persistence settings.
            var platformHubConnectionId = "platformhubconnection".ToPlatformHubConnectionId();

            // Get the current VCS commit for the published version
            var resolvedGitRef = await gitRefResolver.Resolve(platformHubConnectionId, command.GitRef, cancellationToken);

            // Find the process template to publish
            var processTemplate = await processTemplateDocumentStore.GetAsync(new ProcessTemplateIdentifier(resolvedGitRef, command.Slug), cancellationToken);

            // Unsupported action types are checked before general validation and raise
            // DomainException rather than ValidationException.
            if (processTemplate.ContainsUnsupportedActionTypes())
            {
                throw new DomainException("This template contains unsupported steps. Unsupported steps must be removed before the template can be published.");
            }

            await ValidateProcessTemplate(processTemplate, cancellationToken);

            var gitCommit = await GetGitCommit(resolvedGitRef, cancellationToken);

            // Read once, so the version record carries a single UTC publish timestamp.
            var publishedTimestamp = clock.GetUtcTime();

            // The version records both the resolved ref as a named ref and the exact commit it
            // pointed to, plus the version string and pre-release flag taken from the command.
            var processTemplateVersion = ProcessTemplateVersion.Create(
                id: versionId,
                processTemplateName: processTemplate.Name,
                processTemplateSlug: processTemplate.Slug,
                processTemplateDescription: processTemplate.Description,
                gitRef: resolvedGitRef.Value.ToGitNamedRef(),
                gitCommit: gitCommit,
                version: command.Version,
                steps: processTemplate.Steps,
                parameters: processTemplate.Parameters,
                icon: processTemplate.Icon,
                publishedDate: publishedTimestamp,
                isPreRelease: command.IsPreRelease
            );

            await processTemplateVersionDocumentStore.Add(processTemplateVersion, cancellationToken);

            // The response is built from the document read back by the allocated id, not from the
            // object passed to Add.
            var addedProcessTemplateVersion = await processTemplateVersionDocumentStore.GetAsync(versionId, cancellationToken);

            return new PublishProcessTemplateBffResponse(
                processTemplateVersionResourceCreator.Create(addedProcessTemplateVersion));
        }

        /// <summary>
        /// Persistence settings with a null or empty Url fail with InvalidOperationException before
        /// any repository is opened. Otherwise the repository from the factory resolves the ref's
        /// value, and the resolved ref's Target is the commit.
        /// </summary>
        async Task<GitCommit> GetGitCommit(GitRef gitRef, CancellationToken cancellationToken)
        {
            var settings = await platformHubConnectionConfigurationDocumentStore.GetPersistenceSettingsAsync(cancellationToken);
            if (string.IsNullOrEmpty(settings.Url))
                throw new InvalidOperationException("No Git persistence settings configured for the Platform Hub");

            var repo = await repositoryFactory.GetOrCreate(settings, cancellationToken);
            var resolvedRef = await repo.ResolveGitRef(gitRef.Value, cancellationToken);

            return resolvedRef.Target;
        }

        /// <summary>
        /// Any validator error throws ValidationException carrying the complete result. An empty
        /// error list returns normally.
        /// </summary>
        async Task ValidateProcessTemplate(ProcessTemplate processTemplate, CancellationToken cancellationToken)
        {
            var validationResult = await processTemplateValidator.ValidateAsync(processTemplate, cancellationToken);
            if (validationResult.Errors.Count > 0)
            {
                throw new ValidationException(validationResult);
            }
        }
    }
}
