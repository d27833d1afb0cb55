/*
 * A package feed client that searches packages, lists the versions of one package, fetches package
 * notes, and reports its configuration and description. Search and version listing are paged, with
 * skip defaulting to 0 and take to 30. Each returns the page alongside the total count of results.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Versioning;
using Serilog;

namespace Octopus.Core.Packages;

public interface IPackageFeed
{
    /// <summary>
    /// Reports whether this feed supports downloading on an agent.
    /// </summary>
    bool SupportsDownloadOnAgent { get; }

    /// <summary>
    /// For example, skip 30 and take 30 request the second page of thirty results, while
    /// totalResults still counts every match.
    /// </summary>
    Task<(PackageDescription[] packageDescriptions, int totalResults)> SearchPackages(string term,
                                                                                      ILogger logger,
                                                                                      CancellationToken cancellationToken,
                                                                                      int skip = 0,
                                                                                      int take = 30);

    /// <summary>
    /// The caller's PackageVersionSearchOptions shape the listing, and includeReleaseNotes stays
    /// false unless the caller sets it.
    /// </summary>
    Task<(PackageVersion[] packageVersions, int totalResults)> ListVersions(string packageId,
                                                                            ILogger logger,
                                                                            PackageVersionSearchOptions searchOptions,
                                                                            CancellationToken cancellationToken,
                                                                            int skip = 0,
                                                                            int take = 30,
                                                                            bool includeReleaseNotes = false);

    Task<PackageNotes> GetNotes(string packageId, IVersion version, ILogger logger, CancellationToken cancellationToken);
    IFeed GetConfiguration();
    string GetDescription();
}
