/*
 * Deletes a project template from the Git-backed platform hub store after the shared
 * feature-toggle and license checks. The requested ref is resolved, the template is loaded by that
 * ref and its slug, and an optional change description becomes the commit message. The loaded
 * document is then removed, and the response carries no data.
 */
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Persistence;
using Octopus.Core.VersionControlSystemStorage;
using Octopus.Git;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.ProjectTemplates;

public class DeleteProjectTemplateCommandHandler : IHandleCommand<DeleteProjectTemplateCommand, DeleteProjectTemplateResponse>
{
    readonly IDocumentStore<ProjectTemplate, ProjectTemplateIdentifier> projectTemplateDocumentStore;
    readonly IGitTransactionMetadata gitTransactionMetadata;
    readonly IGitRefResolver gitRefResolver;
    readonly ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle;
    readonly ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker;

    public DeleteProjectTemplateCommandHandler(
        IDocumentStore<ProjectTemplate, ProjectTemplateIdentifier> projectTemplateDocumentStore,
        IGitTransactionMetadata gitTransactionMetadata,
        IGitRefResolver gitRefResolver,
        ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle,
        ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker)
    {
        this.projectTemplateDocumentStore = projectTemplateDocumentStore;
        this.gitTransactionMetadata = gitTransactionMetadata;
        this.gitRefResolver = gitRefResolver;
        this.projectTemplatesFeatureToggle = projectTemplatesFeatureToggle;
        this.projectTemplatesLicenseChecker = projectTemplatesLicenseChecker;
    }

    public async Task<DeleteProjectTemplateResponse> Handle(DeleteProjectTemplateCommand command, CancellationToken cancellationToken)
    {
        // As in the other project template handlers, a disabled toggle is reported as
        // EntityNotFoundException, before the license check or any store access.
        if (!await projectTemplatesFeatureToggle.IsEnabled(cancellationToken))
        {
            throw new EntityNotFoundException("Project templates feature toggle is not enabled.");
        }

        projectTemplatesLicenseChecker.CheckProjectTemplates();

        // The connection id is rebuilt on every call from the same literal the create handler
        // keeps in a field, so both handlers resolve refs against the same connection.
        var platformHubConnectionId = "platformhubconnection".ToPlatformHubConnectionId();
        var gitReference = await gitRefResolver.Resolve(platformHubConnectionId, command.GitRef, cancellationToken);

        // The template is loaded before the commit message is set, and Remove then receives this
        // loaded document instead of just its identifier.
        var projectTemplate = await projectTemplateDocumentStore.GetAsync(new ProjectTemplateIdentifier(gitReference, command.Slug.ToProjectTemplateSlug()), cancellationToken);

        if (command.ChangeDescription != null)
        {
            gitTransactionMetadata.SetCommitMessage(command.ChangeDescription);
        }

        // Only the template document itself is handed to Remove here.
        await projectTemplateDocumentStore.Remove(projectTemplate, cancellationToken);

        return new DeleteProjectTemplateResponse();
    }
}
