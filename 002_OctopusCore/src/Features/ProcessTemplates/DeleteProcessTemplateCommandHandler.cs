/*
 * Deletes a process template at a given Git ref of the Platform Hub repository. After the licence
 * check, the command's ref is resolved against the fixed Platform Hub connection id, and the
 * template is loaded by that ref and slug. An optional commit message is then set on the Git
 * transaction metadata, and the template is removed from the document store.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Persistence;
using Octopus.Core.VersionControlSystemStorage;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Git;

namespace Octopus.Core.Features.ProcessTemplates
{
    public class DeleteProcessTemplateCommandHandler : IHandleCommand<DeleteProcessTemplateCommand, DeleteProcessTemplateResponse>
    {
        readonly IDocumentStore<ProcessTemplate, ProcessTemplateIdentifier> processTemplateDocumentStore;
        readonly IGitTransactionMetadata gitTransactionMetadata;
        readonly IGitRefResolver gitRefResolver;
        readonly ProcessTemplatesLicenseChecker processTemplatesLicenseChecker;

        public DeleteProcessTemplateCommandHandler(IDocumentStore<ProcessTemplate, ProcessTemplateIdentifier> processTemplateDocumentStore, IGitTransactionMetadata gitTransactionMetadata, IGitRefResolver gitRefResolver, ProcessTemplatesLicenseChecker processTemplatesLicenseChecker)
        {
            this.processTemplateDocumentStore = processTemplateDocumentStore;
            this.gitTransactionMetadata = gitTransactionMetadata;
            this.gitRefResolver = gitRefResolver;
            this.processTemplatesLicenseChecker = processTemplatesLicenseChecker;
        }
        
        public async Task<DeleteProcessTemplateResponse> Handle(DeleteProcessTemplateCommand command, CancellationToken cancellationToken)
        {
            processTemplatesLicenseChecker.CheckProcessTemplates();
            var platformHubConnectionId = "platformhubconnection".ToPlatformHubConnectionId();

            var gitRef = await gitRefResolver.Resolve(platformHubConnectionId, command.GitRef, cancellationToken);
            var processTemplate = await processTemplateDocumentStore.GetAsync(new ProcessTemplateIdentifier(gitRef, command.Slug), cancellationToken);

            // The message is set only when a description is supplied, and always before Remove is
            // called. An empty string is not null, so it is still passed on.
            if (command.ChangeDescription is not null)
                gitTransactionMetadata.SetCommitMessage(command.ChangeDescription);
            
            await processTemplateDocumentStore.Remove(processTemplate, cancellationToken, true);
            
            // The response carries no data; success means returning without an exception.
            return new DeleteProcessTemplateResponse();
        }
    }
}
