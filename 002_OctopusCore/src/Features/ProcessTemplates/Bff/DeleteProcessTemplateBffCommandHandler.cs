/*
 * Deletes one process template in response to a command and returns an empty response once the
 * removal has finished. Handle first checks the blueprints feature toggle and the process template
 * license. It then loads the template by the command's Id and, if a change description was given,
 * records it as the commit message in the shared Git transaction metadata. Finally it removes the
 * loaded document from the store.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Persistence;
using Octopus.Core.VersionControlSystemStorage;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ProcessTemplates.Bff;

public class DeleteProcessTemplateBffCommandHandler : IHandleCommand<DeleteProcessTemplateBffCommand, DeleteProcessTemplateBffResponse>
{
    readonly BlueprintsFeatureToggle blueprintsFeatureToggle;
    readonly IDocumentStore<ProcessTemplate, ProcessTemplateIdentifier> processTemplateDocumentStore;
    readonly IGitTransactionMetadata gitTransactionMetadata;
    readonly ProcessTemplatesLicenseChecker processTemplatesLicenseChecker;

    public DeleteProcessTemplateBffCommandHandler(BlueprintsFeatureToggle blueprintsFeatureToggle,
        IDocumentStore<ProcessTemplate, ProcessTemplateIdentifier> processTemplateDocumentStore,
        IGitTransactionMetadata gitTransactionMetadata,
        ProcessTemplatesLicenseChecker processTemplatesLicenseChecker)
    {
        this.blueprintsFeatureToggle = blueprintsFeatureToggle;
        this.processTemplateDocumentStore = processTemplateDocumentStore;
        this.gitTransactionMetadata = gitTransactionMetadata;
        this.processTemplatesLicenseChecker = processTemplatesLicenseChecker;
    }

    public async Task<DeleteProcessTemplateBffResponse> Handle(DeleteProcessTemplateBffCommand command, CancellationToken cancellationToken)
    {
        // A disabled toggle is reported as EntityNotFoundException, so the caller gets the same
        // result as for a template that does not exist.
        if (!await blueprintsFeatureToggle.IsEnabled(cancellationToken))
        {
            throw new EntityNotFoundException();
        }

        processTemplatesLicenseChecker.CheckProcessTemplates();

        var template = await processTemplateDocumentStore.GetAsync(command.Id, cancellationToken);

        // The commit message is set only when a description is supplied. It is set before Remove
        // so that it is already in place when the removal runs.
        if (command.ChangeDescription is not null)
            gitTransactionMetadata.SetCommitMessage(command.ChangeDescription);

        await processTemplateDocumentStore.Remove(template, cancellationToken, true);
        return new DeleteProcessTemplateBffResponse();
    }
}
