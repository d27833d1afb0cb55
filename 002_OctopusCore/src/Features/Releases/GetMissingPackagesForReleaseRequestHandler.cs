/*
 * Reports which packages referenced by a release point at the built-in feed but are not in its
 * package index. Handle collects the package references used by the release, keeps only those on
 * the built-in feed with a literal id and no dynamic reference, looks each one up in the built-in
 * repository, and gathers the misses into a set for the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Packages.Retention;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using Project = Octopus.Core.Model.Projects.Project;
using Octopus.Core.Model.Packages;
using CalvaDor.MessageContracts.Features.Feeds;

namespace Octopus.Core.Features.Releases;

public class GetMissingPackagesForReleaseRequestHandler : IHandleRequest<GetMissingPackagesForReleaseRequest, GetMissingPackagesForReleaseResponse>
{
    readonly IOctopusQueryExecutor executor;
    readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
    readonly IBuiltInPackageRepository builtInPackageRepository;

    public GetMissingPackagesForReleaseRequestHandler(
        IOctopusQueryExecutor executor, 
        IReadOnlyDocumentStore<Project, string> projectDocumentStore, 
        IBuiltInPackageRepository builtInPackageRepository)
    {
        this.executor = executor;
        this.projectDocumentStore = projectDocumentStore;
        this.builtInPackageRepository = builtInPackageRepository;
    }

    public async Task<GetMissingPackagesForReleaseResponse> Handle(GetMissingPackagesForReleaseRequest request, CancellationToken cancellationToken)
    {
        await Task.CompletedTask;
        // The evaluator takes a list of releases; here it gets a single-element list holding the
        // requested release.
        var result = ReleasePackageReferenceEvaluator.GetPackageVersionsUsedInReleases(executor, request.SpaceId, projectDocumentStore, new List<ReleaseId> { request.ReleaseId });
        // The feed id is converted with ToFeedIdOrName so it can be compared directly with each
        // reference's FeedIdOrName.
        var builtInFeedIdOrName = (await builtInPackageRepository.GetFeed(cancellationToken)).Id.ToFeedIdOrName();
        // Ids containing "#{" and dynamic references are excluded, so only fixed id and version
        // pairs are looked up.
        var packageReferences = result.PackageReferences.Where(p => p.FeedIdOrName == builtInFeedIdOrName && !p.PackageId.Contains("#{") && !p.DynamicReference).ToList();
        // The response gets this set, so its order does not follow the order of the references.
        var missingPackageInfos = new HashSet<MissingPackageInfo>();
        foreach (var packageReference in packageReferences)
        {
            // Lookups run one at a time, one per kept reference.
            var package = await builtInPackageRepository.GetIndexedPackageAsync(packageReference.PackageId, packageReference.PackageVersion, cancellationToken);
            if (package == null)
            {
                // If the version's ToString returns null, "Unknown" is reported as the version.
                missingPackageInfos.Add(new MissingPackageInfo(packageReference.PackageId, packageReference.PackageVersion.ToString() ?? "Unknown"));
            }
        }
        return new GetMissingPackagesForReleaseResponse(missingPackageInfos);
    }
}
