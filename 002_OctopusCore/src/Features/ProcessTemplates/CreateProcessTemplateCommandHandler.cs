/*
 * Creates a process template in Git-backed storage and returns it as an API resource. Handle runs
 * the license check, resolves the requested Git ref through the fixed platform hub connection, and
 * sets the change description as the commit message when one is given. It then loads the slugs
 * already present at that ref. Only after that does it build, validate, add and re-read the new
 * template. Loading slugs before building lets the generated slug avoid existing ones, and the
 * commit message is placed on the shared transaction metadata ahead of the store write.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using FluentValidation.Results;
using Octopus.Core.Features.ProcessTemplates.Mapping;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using Octopus.Core.Serialization.Ocl;
using Octopus.Core.Validation;
using Octopus.Core.VersionControlSystemStorage;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Git;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.ProcessTemplates
{
    public class CreateProcessTemplateCommandHandler :
        IHandleCommand<CreateProcessTemplateCommand, ProcessTemplateResource>
    {
        private readonly IGitRefResolver gitReferenceResolver;

        private readonly IReadOnlyGitDocumentQuery<ProcessTemplate, ProcessTemplateIdentifier> processTemplateQuery;
        private readonly Mapping.ICreateProcessTemplateResourceFromProcessTemplate processTemplateResourceCreator;
        private readonly IDocumentStore<ProcessTemplate, ProcessTemplateIdentifier> processTemplateDocumentStore;
        private readonly IGitTransactionMetadata gitTransactionMetadata;
        private readonly ProcessTemplatesLicenseChecker processTemplatesLicenseChecker;
        private readonly IDocumentValidator<ProcessTemplate> processTemplateValidator;
        /// <summary>
        /// One fixed connection id is used for both ref resolution and the slug query, so both read
        /// the same repository connection.
        /// </summary>
        private readonly PlatformHubConnectionId platformHubConnectionId = "platformhubconnection".ToPlatformHubConnectionId();

        public CreateProcessTemplateCommandHandler(
            IGitRefResolver gitReferenceResolver,
            IReadOnlyGitDocumentQuery<ProcessTemplate, ProcessTemplateIdentifier> processTemplateQuery,
            Mapping.ICreateProcessTemplateResourceFromProcessTemplate processTemplateResourceCreator,
            IDocumentStore<ProcessTemplate, ProcessTemplateIdentifier> processTemplateDocumentStore,
            IGitTransactionMetadata gitTransactionMetadata,
            ProcessTemplatesLicenseChecker processTemplatesLicenseChecker,
            IDocumentValidator<ProcessTemplate> processTemplateValidator)
        {
            this.gitReferenceResolver = gitReferenceResolver;
            this.processTemplateQuery = processTemplateQuery;
            this.processTemplateResourceCreator = processTemplateResourceCreator;
            this.processTemplateDocumentStore = processTemplateDocumentStore;
            this.gitTransactionMetadata = gitTransactionMetadata;
            this.processTemplatesLicenseChecker = processTemplatesLicenseChecker;
            this.processTemplateValidator = processTemplateValidator;
        }

        public async Task<ProcessTemplateResource> Handle(CreateProcessTemplateCommand command, CancellationToken cancellationToken)
        {
            // Runs before any Git resolution or query, so an unlicensed call does no repository
            // work.
            processTemplatesLicenseChecker.CheckProcessTemplates();

            var gitReference = await ResolveGitReference(command.GitRef, cancellationToken);

            // A null description leaves the transaction metadata untouched; any non-null value,
            // even an empty string, is passed through as the commit message.
            if (command.ChangeDescription != null)
            {
                gitTransactionMetadata.SetCommitMessage(command.ChangeDescription);
            }

            var existingProcessTemplateSlugs = await LoadExistingProcessTemplateSlugs(gitReference, cancellationToken);

            var addedProcessTemplate = await SaveProcessTemplate(command, gitReference, existingProcessTemplateSlugs, cancellationToken);

            return processTemplateResourceCreator.Create(addedProcessTemplate);
        }

        /// <summary>
        /// Converts a null resolution result into a DomainException, so callers always receive a
        /// non-null GitRef.
        /// </summary>
        private async Task<GitRef> ResolveGitReference(GitUnknownRef gitRef, CancellationToken cancellationToken)
        {
            var gitReference = await gitReferenceResolver.Resolve(platformHubConnectionId, gitRef, cancellationToken);

            if (gitReference is null)
                throw new DomainException("Cannot add a process template without a Git reference");

            return gitReference;
        }

        private async Task<ProcessTemplate> SaveProcessTemplate(
            CreateProcessTemplateCommand command,
            GitRef gitReference,
            HashSet<string> existingProcessTemplateSlugs,
            CancellationToken cancellationToken)
        {
            var processTemplate = BuildNewProcessTemplate(
                gitReference,
                command.Name,
                command.Description,
                existingProcessTemplateSlugs);

            // All validator failures are gathered into one DomainValidationException, and when
            // there are any, the document store is never written.
            var validationErrors = await GetValidationFailures(processTemplate, cancellationToken);
            if (validationErrors.Any())
                throw new DomainValidationException(new ValidationResult(validationErrors));

            await processTemplateDocumentStore.Add(processTemplate, cancellationToken);

            // The returned template is the one read back from the store by its Id, not the
            // in-memory instance built above.
            return await processTemplateDocumentStore.GetAsync(processTemplate.Id, cancellationToken);
        }

        private static ProcessTemplate BuildNewProcessTemplate(
            GitRef gitReference,
            string name,
            string description,
            HashSet<string> existingProcessTemplateSlugs)
        {
            // The set's Contains is handed to the generator as the collision test, so a candidate
            // slug already in the set, such as deploy-web, is reported as taken. The chosen slug
            // is used both in the identifier and as the stored slug.
            var slug = SlugGenerator.GenerateSlug(name, existingProcessTemplateSlugs.Contains);

            return new ProcessTemplate(
                new ProcessTemplateIdentifier(gitReference, slug),
                name,
                slug,
                description);
        }

        private async Task<ValidationFailure[]> GetValidationFailures(
            ProcessTemplate processTemplate,
            CancellationToken cancellationToken)
        {
            var validationResult = await processTemplateValidator.ValidateAsync(processTemplate, cancellationToken);
            return validationResult.Errors.ToArray();
        }

        /// <summary>
        /// Returns the slugs of every template at the ref, including ones whose files could not be
        /// fully parsed.
        /// </summary>
        private async Task<HashSet<string>> LoadExistingProcessTemplateSlugs(
            GitRef gitReference,
            CancellationToken cancellationToken)
        {
            IReadOnlyList<string> processTemplateSlugs;

            try
            {
                var processTemplates = await processTemplateQuery.QueryAsync(platformHubConnectionId, gitReference, cancellationToken);
                processTemplateSlugs = processTemplates.Select(pt => pt.Slug).ToList();
            }
            catch (ProcessTemplateOclFileException<ProcessTemplate> e)
            {
                // Collect slugs from ProcessTemplates that failed full OCL deserialization but whose slugs
                // were readable from their file path. This prevents slug reuse against unparseable templates.
                var fileExceptionSlugs = e.Exceptions.Select(ex => ex.FileInfo.BareName.ToLower()).ToList();
                // Parsed slugs keep their case while file-derived ones are lowercased: a failed
                // file whose bare name is Deploy-Web contributes deploy-web.
                processTemplateSlugs = e.ProcessTemplates.Select(p => p.Slug).Concat(fileExceptionSlugs).ToList();
            }

            // The default string comparer is case-sensitive, so membership checks during slug
            // generation are exact-case matches.
            return processTemplateSlugs.ToHashSet();
        }
    }
}
