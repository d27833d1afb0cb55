/*
 * Fetches a single process template by slug at a given Git reference and returns it as a resource.
 * Handle checks the blueprints toggle and the license, then resolves the requested ref against a
 * fixed Platform Hub connection id. It reads the template through a store obtained with
 * AsUserWithAllPermissions and passes the result to the resource creator.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using Octopus.Core.Git;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.PlatformHub;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ProcessTemplates.Bff;

public class GetProcessTemplateByIdBffRequestHandler : IHandleRequest<GetProcessTemplateByIdBffRequest, GetProcessTemplateByIdBffResponse>
{
    readonly BlueprintsFeatureToggle blueprintsFeatureToggle;
    readonly IReadOnlyDocumentStore<ProcessTemplate, ProcessTemplateIdentifier> processTemplateDocumentStore;
    readonly ICreateProcessTemplateResourceFromProcessTemplate processTemplateResourceCreator;
    readonly IGitRefResolver gitRefResolver;
    readonly ProcessTemplatesLicenseChecker processTemplatesLicenseChecker;

    public GetProcessTemplateByIdBffRequestHandler(BlueprintsFeatureToggle blueprintsFeatureToggle,
        IReadOnlyDocumentStore<ProcessTemplate, ProcessTemplateIdentifier> processTemplateDocumentStore,
        ICreateProcessTemplateResourceFromProcessTemplate processTemplateResourceCreator,
        IGitRefResolver gitRefResolver,
        ProcessTemplatesLicenseChecker processTemplatesLicenseChecker)
    {
        this.blueprintsFeatureToggle = blueprintsFeatureToggle;
        this.processTemplateDocumentStore = processTemplateDocumentStore;
        this.processTemplateResourceCreator = processTemplateResourceCreator;
        this.gitRefResolver = gitRefResolver;
        this.processTemplatesLicenseChecker = processTemplatesLicenseChecker;
    }

    public async Task<GetProcessTemplateByIdBffResponse> Handle(GetProcessTemplateByIdBffRequest request, CancellationToken cancellationToken)
    {
        // A disabled toggle surfaces as EntityNotFoundException, the same result as a missing
        // template.
        if (!await blueprintsFeatureToggle.IsEnabled(cancellationToken))
        {
            throw new EntityNotFoundException();
        }

        processTemplatesLicenseChecker.CheckProcessTemplates();

        var platformHubConnectionId = "platformhubconnection".ToPlatformHubConnectionId();
        // The ref is resolved first because the template identifier is built from the resolved ref
        // paired with the request's slug, not from the raw request value.
        var gitRef = await gitRefResolver.Resolve(platformHubConnectionId, request.GitRef, cancellationToken);
        // The reason string is passed along with the permission override. The read below goes
        // through updatedDocumentStore, not through the injected store.
        var updatedDocumentStore = processTemplateDocumentStore.AsUserWithAllPermissions("Process template consumers don't require PlatformHubView");

        var processTemplate = await updatedDocumentStore.GetAsync(new ProcessTemplateIdentifier(gitRef, request.Slug), cancellationToken);
        return new GetProcessTemplateByIdBffResponse(processTemplateResourceCreator.Create(processTemplate));
    }
}
