using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Packages;

namespace Octopus.Core.Features.BuildInformation
{
    partial class GetAllBuildInformationRequestHandler
    {
        partial class BuildInformationRetriever
        {
            /// <summary>
            /// One page in the same order as the full load (package, then newest version first);
            /// the total counts every match. With latestOnly the grouping has to see every record,
            /// so the full load runs and the page is cut from it.
            /// </summary>
            async Task<(BuildInformationPersistenceModel[], int)> LoadPagedBuildInformation(int skip, int take, CancellationToken cancellationToken)
            {
                if (latestOnly)
                {
                    var (all, total) = await LoadAllBuildInformation(cancellationToken);
                    return (all.Skip(skip).Take(take).ToArray(), total);
                }

                var totalResults = await query.CountAsync(cancellationToken);
                var page = await query.OrderBy(p => p.PackageId)
                                      .ThenByDescending(p => p.Version)
                                      .Skip(skip)
                                      .Take(take)
                                      .ToArrayAsync(cancellationToken);
                return (page, totalResults);
            }
        }
    }
}
