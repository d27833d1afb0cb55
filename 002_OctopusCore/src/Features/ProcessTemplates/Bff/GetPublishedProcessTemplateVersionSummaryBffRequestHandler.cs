/*
 * Builds a version summary for a process template from its slug alone. It does no space sharing
 * check, and it reads the version store as injected, without raising permissions. Two queries on
 * the same slug pick the most recently published stable version and the most recently published
 * pre-release version. Either may be null, and the response wraps the summary type shared with the
 * space-scoped handler.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ProcessTemplates.Bff.MessageContracts;
using Octopus.Core.Features.ProcessTemplates.MessageContracts;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using System.Linq;

namespace Octopus.Core.Features.ProcessTemplates.Bff;

public class GetPublishedProcessTemplateVersionSummaryBffRequestHandler(IReadOnlyDocumentStore<ProcessTemplateVersion, ProcessTemplateVersionId> processTemplateVersionDocumentStore) : IHandleRequest<
    GetPublishedProcessTemplateVersionSummaryBffRequest, GetPublishedProcessTemplateVersionSummaryBffResponse>
{
    public async Task<GetPublishedProcessTemplateVersionSummaryBffResponse> Handle(GetPublishedProcessTemplateVersionSummaryBffRequest request, CancellationToken cancellationToken)
    {
        // Newest non-pre-release version by PublishedDate; null when the slug has no stable
        // versions.
        var latestStableVersion = await processTemplateVersionDocumentStore.Query()
                                                                           .OrderByDescending(pt => pt.PublishedDate)
                                                                           .Where(pt => pt.ProcessTemplate.Slug == request.Slug &&
                                                                                        !pt.IsPreRelease)
                                                                           .FirstOrDefaultAsync(cancellationToken);

        // Newest pre-release version by PublishedDate; null when none exist.
        var latestPreReleaseVersion = await processTemplateVersionDocumentStore.Query()
                                                                               .OrderByDescending(pt => pt.PublishedDate)
                                                                               .Where(pt => pt.ProcessTemplate.Slug == request.Slug && pt.IsPreRelease)
                                                                               .FirstOrDefaultAsync(cancellationToken);

        // Set only when there is no stable version but at least one pre-release. With no versions
        // at all it stays false and both version strings are null.
        var isOnlyPreRelease = latestStableVersion == null && latestPreReleaseVersion != null;
        return new GetPublishedProcessTemplateVersionSummaryBffResponse(new ProcessTemplateVersionSummary(request.Slug, latestPreReleaseVersion?.Version, latestStableVersion?.Version,
                                                                                                          isOnlyPreRelease));
    }
}
