/*
 * Returns the newest version of a shared process template that falls within a requested version
 * mask, as a template resource together with that version number. Handle checks the blueprints
 * toggle, confirms that the slug is shared to the requesting space, then looks up the latest
 * matching version. It narrows that version's parameters to the space before converting it. Each
 * failed check ends in EntityNotFoundException, and the share and version checks carry a message
 * telling the user what to change.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;

namespace Octopus.Core.Features.ProcessTemplates.Bff;

public class GetProcessTemplateByVersionMaskBffRequestHandler : IHandleRequest<GetProcessTemplateByVersionMaskBffRequest, GetProcessTemplateByVersionMaskBffResponse>
{
    readonly BlueprintsFeatureToggle blueprintsFeatureToggle;
    readonly IReadOnlyDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> processTemplateVersionDocumentStore;
    readonly ICreateProcessTemplateResourceFromProcessTemplate processTemplateResourceCreator;
    readonly IReadOnlyDocumentStore<ProcessTemplateShare, ProcessTemplateShareId> processTemplateShareDocumentStore;

    public GetProcessTemplateByVersionMaskBffRequestHandler(BlueprintsFeatureToggle blueprintsFeatureToggle,
        ICreateProcessTemplateResourceFromProcessTemplate processTemplateResourceCreator,
        IReadOnlyDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> processTemplateVersionDocumentStore,
        IReadOnlyDocumentStore<ProcessTemplateShare, ProcessTemplateShareId> processTemplateShareDocumentStore)
    {
        this.blueprintsFeatureToggle = blueprintsFeatureToggle;
        this.processTemplateResourceCreator = processTemplateResourceCreator;
        this.processTemplateVersionDocumentStore = processTemplateVersionDocumentStore;
        this.processTemplateShareDocumentStore = processTemplateShareDocumentStore;
    }

    public async Task<GetProcessTemplateByVersionMaskBffResponse> Handle(GetProcessTemplateByVersionMaskBffRequest request, CancellationToken cancellationToken)
    {
        if (!await blueprintsFeatureToggle.IsEnabled(cancellationToken))
        {
            throw new EntityNotFoundException();
        }

        // The share check runs before the version lookup. A space the template is not shared to
        // therefore gets the sharing message even when matching versions exist.
        var isTemplateSharedToSpace = await processTemplateShareDocumentStore.GetIsSharedToSpace(request.Slug, request.SpaceId, cancellationToken);
        if (!isTemplateSharedToSpace)
        {
            throw new EntityNotFoundException("The requested process template is not shared to the current space. Please select another template");
        }

        // A null result means no stored version of this slug satisfies the mask. It becomes a
        // not-found error instead of being passed on.
        var processTemplateVersion = await processTemplateVersionDocumentStore.GetLatestByVersionMaskOrDefault(request.Slug, request.VersionMask, cancellationToken);
        if (processTemplateVersion == null)
        {
            throw new EntityNotFoundException("No process template version in the requested version range was found. Please select another update behaviour");
        }

        // FilterParametersToSpace is applied to the loaded version before ToProcessTemplate. The
        // converted template and the resource built from it therefore reflect only this space's
        // parameters.
        processTemplateVersion.FilterParametersToSpace(request.SpaceId.Value);
        var processTemplate = processTemplateVersion.ToProcessTemplate();

        return new GetProcessTemplateByVersionMaskBffResponse(processTemplateResourceCreator.Create(processTemplate), processTemplateVersion.Version);
    }
}
