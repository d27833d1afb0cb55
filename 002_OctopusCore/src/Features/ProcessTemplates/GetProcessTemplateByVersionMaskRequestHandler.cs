/*
 * Finds the latest version of a process template that satisfies a version mask and returns it as a
 * template resource for one space. The share check runs first, so a template not shared to the
 * space is reported as not found before any version is read. Then the latest version matching the
 * mask is loaded, its parameters are narrowed to the requesting space, and it is converted back to
 * a template for mapping.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using Octopus.Core.Features.ProcessTemplates.Mapping;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ProcessTemplates
{
    public class GetProcessTemplateByVersionMaskRequestHandler : IHandleRequest<GetProcessTemplateByVersionMaskRequest, GetProcessTemplateByVersionMaskResponse>
    {
        readonly IReadOnlyDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> processTemplateVersionDocumentStore;
        readonly Mapping.ICreateProcessTemplateResourceFromProcessTemplate processTemplateResourceCreator;
        readonly IReadOnlyDocumentStore<ProcessTemplateShare, ProcessTemplateShareId> processTemplateShareDocumentStore;

        public GetProcessTemplateByVersionMaskRequestHandler(Mapping.ICreateProcessTemplateResourceFromProcessTemplate processTemplateResourceCreator,
            IReadOnlyDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> processTemplateVersionDocumentStore,
            IReadOnlyDocumentStore<ProcessTemplateShare, ProcessTemplateShareId> processTemplateShareDocumentStore)
        {
            this.processTemplateResourceCreator = processTemplateResourceCreator;
            this.processTemplateVersionDocumentStore = processTemplateVersionDocumentStore;
            this.processTemplateShareDocumentStore = processTemplateShareDocumentStore;
        }

        public async Task<GetProcessTemplateByVersionMaskResponse> Handle(GetProcessTemplateByVersionMaskRequest request, CancellationToken cancellationToken)
        {
            await EnsureSharedToSpace(request.Slug, request.SpaceId, cancellationToken);
            
            // The mask selects a range of versions and the latest match is returned. No match
            // gives null, which becomes the not-found error below.
            var matchedVersion = await processTemplateVersionDocumentStore.GetLatestByVersionMaskOrDefault(request.Slug, request.VersionMask, cancellationToken, true);
            
            if (matchedVersion == null)
                throw new EntityNotFoundException("No process template version in the requested version range was found. Please select another update behaviour");
            
            // This filter changes the loaded version in place, and it has to run before
            // ToProcessTemplate so the resource carries only this space's parameters.
            matchedVersion.FilterParametersToSpace(request.SpaceId.Value);
            
            // The matched version string is returned with the resource so the caller knows which
            // version satisfied the mask.
            return new GetProcessTemplateByVersionMaskResponse(processTemplateResourceCreator.Create(matchedVersion.ToProcessTemplate()), matchedVersion.Version);
        }

        async Task EnsureSharedToSpace(string slug, CalvaDor.MessageContracts.Features.Spaces.SpaceId spaceId, CancellationToken cancellationToken)
        {
            var isShared = await processTemplateShareDocumentStore.GetIsSharedToSpace(slug, spaceId, cancellationToken);
            if (!isShared)
                throw new EntityNotFoundException("The requested process template is not shared to the current space. Please select another template");
        }
    }
}
