/*
 * Returns one page of a process template's versions. It reads the skip and take values from the
 * request and queries the read-only version store for versions whose template slug matches, newest
 * published first. Each stored version is then mapped to a resource by the injected creator.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using Octopus.Core.Features.ProcessTemplates.Mapping;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.ProcessTemplates;

public class GetProcessTemplateVersionsRequestHandler : IHandleRequest<GetProcessTemplateVersionsRequest, ProcessTemplateVersionResource[]>
{
    readonly IReadOnlyDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> processTemplateVersionDocumentStore;
    readonly Mapping.ICreateProcessTemplateVersionResourceFromProcessTemplateVersion processTemplateVersionResourceCreator;

    public GetProcessTemplateVersionsRequestHandler(
        IReadOnlyDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> processTemplateVersionDocumentStore,
        Mapping.ICreateProcessTemplateVersionResourceFromProcessTemplateVersion processTemplateVersionResourceCreator)
    {
        this.processTemplateVersionDocumentStore = processTemplateVersionDocumentStore;
        this.processTemplateVersionResourceCreator = processTemplateVersionResourceCreator;
    }

    public async Task<ProcessTemplateVersionResource[]> Handle(GetProcessTemplateVersionsRequest request, CancellationToken cancellationToken)
    {
        // The pair feeds Skip and Take directly; for example, skip 20 and take 10 returns the 21st
        // to 30th versions of the ordered list.
        var (skip, take) = request.GetPaginationValues();
        var versions = await processTemplateVersionDocumentStore.Query()
            .Where(v => v.ProcessTemplate.Slug == request.Slug)
            .OrderByDescending(v => v.PublishedDate)
            .Skip(skip)
            .Take(take)
            .ToListAsync(cancellationToken);

        return versions.Select(processTemplateVersionResourceCreator.Create).ToArray();
    }
}
