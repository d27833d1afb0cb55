/*
 * Updates the name, description and icon of an existing project template stored in a Git-backed
 * document store, then returns the updated template as a resource. Handle first checks the feature
 * toggle and the license. It then resolves the caller's Git ref against a fixed platform hub
 * connection, loads the template by ref and slug, and applies the edits through
 * ChangeProjectTemplateProperties. Finally it records an optional commit message and saves. The
 * commit message is set before Update is called, so it is already in place when the change is
 * written.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProjectTemplates.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Model.ProjectTemplates;
using Octopus.Core.Persistence;
using Octopus.Core.Resources.ProjectTemplates;
using Octopus.Core.VersionControlSystemStorage;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ProjectTemplates
{
    public class ModifyProjectTemplateCommandHandler : IHandleCommand<ModifyProjectTemplateCommand, ModifyProjectTemplateResponse>
    {
        readonly IDocumentStore<ProjectTemplate, ProjectTemplateIdentifier> projectTemplateDocumentStore;
        readonly ICreateProjectTemplateResourceFromProjectTemplate projectTemplateResourceCreator;
        readonly ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle;
        readonly IGitRefResolver gitRefResolver;
        readonly IGitTransactionMetadata gitTransactionMetadata;
        readonly ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker;

        public ModifyProjectTemplateCommandHandler(
            IDocumentStore<ProjectTemplate, ProjectTemplateIdentifier> projectTemplateDocumentStore,
            ICreateProjectTemplateResourceFromProjectTemplate projectTemplateResourceCreator,
            IGitRefResolver gitRefResolver,
            ProjectTemplatesFeatureToggle projectTemplatesFeatureToggle,
            IGitTransactionMetadata gitTransactionMetadata,
            ProjectTemplatesLicenseChecker projectTemplatesLicenseChecker)
        {
            this.projectTemplateDocumentStore = projectTemplateDocumentStore;
            this.projectTemplateResourceCreator = projectTemplateResourceCreator;
            this.projectTemplatesFeatureToggle = projectTemplatesFeatureToggle;
            this.gitRefResolver = gitRefResolver;
            this.gitTransactionMetadata = gitTransactionMetadata;
            this.projectTemplatesLicenseChecker = projectTemplatesLicenseChecker;
        }

        /// <summary>
        /// Throws EntityNotFoundException when the toggle is off, so a disabled feature reports the
        /// template as not found rather than as forbidden.
        /// </summary>
        public async Task<ModifyProjectTemplateResponse> Handle(ModifyProjectTemplateCommand command, CancellationToken cancellationToken)
        {
            if (!await projectTemplatesFeatureToggle.IsEnabled(cancellationToken))
            {
                throw new EntityNotFoundException("Project templates feature toggle is not enabled.");
            }

            // Because the license check runs after the toggle check, a disabled feature reports
            // not-found even when the license is also missing.
            projectTemplatesLicenseChecker.CheckProjectTemplates();

            // The connection id comes from a fixed string, not from the command; the caller
            // supplies only the ref and the slug.
            var platformHubConnectionId = "platformhubconnection".ToPlatformHubConnectionId();
            // The requested ref is resolved to a concrete Git reference before the identifier is
            // built, so the lookup and the later Update address the same reference.
            var gitReference = await gitRefResolver.Resolve(platformHubConnectionId, command.GitRef, cancellationToken);
            var identifier = new ProjectTemplateIdentifier(gitReference, command.Slug);

            // Unlike the other handlers here, this one has no null check and no Add path, so the
            // template must already exist.
            var projectTemplate = await projectTemplateDocumentStore.GetAsync(identifier, cancellationToken);

            ChangeProjectTemplateProperties(projectTemplate, command);

            // A null ChangeDescription leaves the commit message as the transaction metadata
            // already has it.
            if (command.ChangeDescription != null)
            {
                gitTransactionMetadata.SetCommitMessage(command.ChangeDescription);
            }

            await projectTemplateDocumentStore.Update(projectTemplate, cancellationToken);

            // The response is built from the in-memory entity after Update, so it shows the edits
            // just applied.
            return new ModifyProjectTemplateResponse(projectTemplateResourceCreator.Create(projectTemplate));
        }

        /// <summary>
        /// Name and description are overwritten from the command on every call, and a null Icon
        /// removes the icon instead of keeping the current one, so the command carries the full
        /// desired state rather than a partial patch.
        /// </summary>
        void ChangeProjectTemplateProperties(ProjectTemplate projectTemplate, ModifyProjectTemplateCommand command)
        {
            projectTemplate.ChangeName(command.Name);
            projectTemplate.ChangeDescription(command.Description);

            if (command.Icon == null)
            {
                projectTemplate.RemoveIcon();
            }
            else
            {
                projectTemplate.ChangeIcon(command.Icon.Id, command.Icon.Color);
            }
        }
    }
}
