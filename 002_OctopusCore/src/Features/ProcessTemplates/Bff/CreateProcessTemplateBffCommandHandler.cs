/*
 * Creates a new process template in Git from a name and description, and returns it as a resource.
 * Handle runs a fixed sequence. It checks the feature toggle and the licence, then resolves the
 * caller's Git ref against one fixed connection id and sets the commit message if one was given.
 * Next it gathers every slug already taken on that ref and builds the template with a fresh slug.
 * Finally it adds the template to the document store, reads it back and maps it. The connection id
 * field is shared by ref resolution and the slug query, so both work against the same connection.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Git;
using Octopus.Core.Serialization.Ocl;
using Octopus.Core.VersionControlSystemStorage;
using CalvaDor.Extensibility.Mediator;
using Octopus.Shared.Util;

namespace Octopus.Core.Features.ProcessTemplates.Bff;

public class CreateProcessTemplateBffCommandHandler :
    IHandleCommand<CreateProcessTemplateBffCommand, CreateProcessTemplateBffResponse>
{
    readonly PlatformHubConnectionId platformHubConnectionId = "platformhubconnection".ToPlatformHubConnectionId();

    readonly IGitRefResolver gitReferenceResolver;
    readonly IReadOnlyGitDocumentQuery<ProcessTemplate, ProcessTemplateIdentifier> processTemplateQuery;
    readonly ICreateProcessTemplateResourceFromProcessTemplate processTemplateResourceCreator;
    readonly BlueprintsFeatureToggle blueprintsFeatureToggle;
    readonly IDocumentStore<ProcessTemplate, ProcessTemplateIdentifier> processTemplateDocumentStore;
    readonly IGitTransactionMetadata gitTransactionMetadata;
    readonly ProcessTemplatesLicenseChecker processTemplatesLicenseChecker;

    public CreateProcessTemplateBffCommandHandler(
        IGitRefResolver gitReferenceResolver,
        IReadOnlyGitDocumentQuery<ProcessTemplate, ProcessTemplateIdentifier> processTemplateQuery,
        ICreateProcessTemplateResourceFromProcessTemplate processTemplateResourceCreator,
        BlueprintsFeatureToggle blueprintsFeatureToggle,
        IDocumentStore<ProcessTemplate, ProcessTemplateIdentifier> processTemplateDocumentStore,
        IGitTransactionMetadata gitTransactionMetadata,
        ProcessTemplatesLicenseChecker processTemplatesLicenseChecker)
    {
        this.gitReferenceResolver = gitReferenceResolver;
        this.processTemplateQuery = processTemplateQuery;
        this.processTemplateResourceCreator = processTemplateResourceCreator;
        this.blueprintsFeatureToggle = blueprintsFeatureToggle;
        this.processTemplateDocumentStore = processTemplateDocumentStore;
        this.gitTransactionMetadata = gitTransactionMetadata;
        this.processTemplatesLicenseChecker = processTemplatesLicenseChecker;
    }

    public async Task<CreateProcessTemplateBffResponse> Handle(CreateProcessTemplateBffCommand command, CancellationToken cancellationToken)
    {
        // When the toggle is off, the command fails with a not-found error before anything is read
        // or written.
        if (!await blueprintsFeatureToggle.IsEnabled(cancellationToken))
            throw new EntityNotFoundException("Blueprints toggle");

        processTemplatesLicenseChecker.CheckProcessTemplates();

        var gitReference = await ResolveGitReference(command.GitRef, cancellationToken);

        // The message is set on the shared transaction metadata before Add runs, so it is in place
        // when the template is written. A null description leaves the metadata untouched.
        if (command.ChangeDescription != null)
            gitTransactionMetadata.SetCommitMessage(command.ChangeDescription);

        var existingProcessTemplateSlugs = await LoadExistingProcessTemplateSlugs(gitReference, cancellationToken);
        var processTemplate = await SaveProcessTemplate(command, gitReference, existingProcessTemplateSlugs, cancellationToken);

        return new CreateProcessTemplateBffResponse(processTemplateResourceCreator.Create(processTemplate));
    }

    async Task<CalvaDor.MessageContracts.Git.GitRef> ResolveGitReference(CalvaDor.MessageContracts.Git.GitUnknownRef gitRef, CancellationToken cancellationToken)
    {
        var result = await gitReferenceResolver.Resolve(platformHubConnectionId, gitRef, cancellationToken);
        // A ref that does not resolve stops the command before any slug lookup or write.
        if (result is null) throw new DomainException("Cannot add a process template without a Git reference");
        return result;
    }

    async Task<ProcessTemplate> SaveProcessTemplate(
        CreateProcessTemplateBffCommand command,
        CalvaDor.MessageContracts.Git.GitRef gitReference,
        HashSet<string> existingProcessTemplateSlugs,
        CancellationToken cancellationToken)
    {
        var processTemplate = BuildNewProcessTemplate(gitReference, command.Name, command.Description, existingProcessTemplateSlugs);
        // After Add, the template is read back by its identifier, so the response is built from
        // what the store returns rather than from the object built here.
        await processTemplateDocumentStore.Add(processTemplate, cancellationToken);

        return await processTemplateDocumentStore.GetAsync(processTemplate.Id, cancellationToken);
    }

    static ProcessTemplate BuildNewProcessTemplate(
        CalvaDor.MessageContracts.Git.GitRef gitReference,
        string name,
        string description,
        HashSet<string> existingProcessTemplateSlugs)
    {
        // GenerateSlug receives the set's Contains method as its test for whether a candidate slug
        // is taken, so the result depends on both the name and what already exists on this ref.
        var templateSlug = SlugGenerator.GenerateSlug(name, existingProcessTemplateSlugs.Contains);
        // The same slug is used twice, once inside the identifier alongside the Git ref and once
        // as the template's own Slug.
        return new ProcessTemplate(new ProcessTemplateIdentifier(gitReference, templateSlug), name, templateSlug, description);
    }

    async Task<HashSet<string>> LoadExistingProcessTemplateSlugs(CalvaDor.MessageContracts.Git.GitRef gitReference, CancellationToken cancellationToken)
    {
        IReadOnlyList<string> existingTemplateSlugs;

        try
        {
            existingTemplateSlugs = (await processTemplateQuery.QueryAsync(platformHubConnectionId, gitReference, cancellationToken))
                .Select(pt => pt.Slug)
                .ToList();
        }
        catch (ProcessTemplateOclFileException ex)
        {
            // When some template files fail to parse, the exception still carries the templates
            // that did parse plus one entry per failing file. Each failing file's bare name,
            // lowercased, is counted as a taken slug, so slug generation also avoids names of
            // files that are present but unreadable. Example: parsed slug deploy-api plus a
            // failing file with bare name Build gives {deploy-api, build}.
            var parseErrorSlugs = ex.Exceptions.Select(e => e.FileInfo.BareName.ToLower()).ToList();
            existingTemplateSlugs = ex.ProcessTemplates.Select(p => p.Slug).Concat(parseErrorSlugs).ToList();
        }

        // The set collapses duplicates, so a parsed slug and a failing file with the same
        // lowercased name count once.
        return existingTemplateSlugs.ToHashSet();
    }
}
