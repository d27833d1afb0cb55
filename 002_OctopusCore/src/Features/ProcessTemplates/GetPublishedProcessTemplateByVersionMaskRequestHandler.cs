/*
 * Finds the latest published version of a template that matches a version mask. It returns that
 * version as a process template resource, together with the version value that matched. The search
 * itself is done by the store's GetLatestByVersionMaskOrDefault. This handler only turns a missing
 * result into a not-found error and maps a found one.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Features.ProcessTemplates.Mapping;

namespace Octopus.Core.Features.ProcessTemplates;

public class GetPublishedProcessTemplateByVersionMaskRequestHandler :
    IHandleRequest<GetPublishedProcessTemplateByVersionMaskRequest, GetPublishedProcessTemplateByVersionMaskResponse>
{
    readonly Mapping.ICreateProcessTemplateResourceFromProcessTemplate processTemplateResourceCreator;
    readonly IReadOnlyDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> processTemplateVersionDocumentStore;

    public GetPublishedProcessTemplateByVersionMaskRequestHandler(
        Mapping.ICreateProcessTemplateResourceFromProcessTemplate processTemplateResourceCreator,
        IReadOnlyDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> processTemplateVersionDocumentStore)
    {
        this.processTemplateResourceCreator = processTemplateResourceCreator;
        this.processTemplateVersionDocumentStore = processTemplateVersionDocumentStore;
    }

    public async Task<GetPublishedProcessTemplateByVersionMaskResponse> Handle(GetPublishedProcessTemplateByVersionMaskRequest request, CancellationToken cancellationToken)
    {
        var latestPublishedVersion = await processTemplateVersionDocumentStore.GetLatestByVersionMaskOrDefault(request.Slug, request.VersionMask, cancellationToken);
        // Null means no published version of this slug falls inside the mask. The caller then gets
        // an EntityNotFoundException rather than an empty response.
        if (latestPublishedVersion == null)
        {
            throw new EntityNotFoundException("No process template version in the requested version range was found. Please select another update behaviour");
        }

        // The resource is built from the template snapshot held by the version, via
        // ToProcessTemplate. The matched version is returned alongside it so callers know which
        // release met the mask.
        return new GetPublishedProcessTemplateByVersionMaskResponse(
            processTemplateResourceCreator.Create(latestPublishedVersion.ToProcessTemplate()),
            latestPublishedVersion.Version
        );
    }
}
