/*
 * Returns a page of distinct versions from the installation history, each with the time of its
 * most recent install.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.InstallationHistory.MessageContracts;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.InstallationHistory;

public class GetInstallationHistoryBffRequestHandler(IReadOnlyDocumentStore<Model.Installation.CalvaDorInstallationHistory, string> installationHistoryStore)
    : IHandleRequest<GetInstallationHistoryBffRequest, GetInstallationHistoryBffResponse>
{
    /// <summary>
    /// This page size applies when the request leaves Take unset; Skip defaults to 0.
    /// </summary>
    const int DefaultPageSize = 30;
    
    public async Task<GetInstallationHistoryBffResponse> Handle(GetInstallationHistoryBffRequest request, CancellationToken cancellationToken)
    {
        // Every install that has a version is loaded newest first, and paging happens in memory
        // afterwards.
        var installs = await installationHistoryStore.AsSystemRunner().Query()
            .Where(i => i.Version != null)
            .OrderByDescending(i => i.Installed)
            .ToListAsync(cancellationToken);
        
        // DistinctBy keeps the first row per version, which is the newest after the descending
        // sort. For example, installs of 1.0 on day 3, 2.0 on day 2 and 1.0 on day 1 yield 1.0 at
        // day 3, then 2.0 at day 2. Skip and Take count these distinct rows, and the earlier
        // filter keeps Version non-null for the ! operator.
        return new(installs
            .DistinctBy(i => i.Version)
            .Skip(request.Skip ?? 0)
            .Take(request.Take ?? DefaultPageSize)
            .Select(install => new InstallationData(install.Version!.ToString(), install.Installed))
            .ToArray());
    }
}
