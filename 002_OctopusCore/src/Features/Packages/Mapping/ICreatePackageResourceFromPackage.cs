/*
 * Declares how a package becomes an API resource: Create serves any feed type, while CreateBuiltIn
 * is for the built-in feed.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Packages;
using Octopus.Core.Packages;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Packages.Mapping;

public interface ICreatePackageResourceFromPackage
{
    /// <summary>
    /// buildInformation is nullable, so callers without build data can pass null.
    /// </summary>
    Task<PackageResource> Create(
        IPackage package,
        SpaceId spaceId,
        FeedType feedType,
        string feedId,

        bool includeNotes,
        BuildInformationPersistenceModel? buildInformation,
        bool includeWorkItems,
        CancellationToken cancellationToken);

    /// <summary>
    /// Takes no FeedType argument and returns the narrower PackageFromBuiltInFeedResource type.
    /// </summary>
    Task<PackageFromBuiltInFeedResource> CreateBuiltIn(
        IPackage package,
        SpaceId spaceId,
        string builtInFeedId,
        bool includeNotes,
        BuildInformationPersistenceModel? buildInformation,
        bool includeWorkItems,
        CancellationToken cancellationToken);
}
