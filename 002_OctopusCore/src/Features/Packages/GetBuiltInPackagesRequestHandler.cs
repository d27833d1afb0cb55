/*
 * Lists built-in feed packages as a page of resources. The request picks one of three queries. A
 * filter or Latest set to true searches for the latest version of each matching package. A NuGet
 * package id lists the versions of that one package. With neither, every version of every package
 * is listed. The page of packages then has its build information loaded in one batch, and each
 * package is mapped to a resource. The result is wrapped in a paginated collection carrying the
 * total count, the packages route template and the request's query values.
 */
using Octopus.Core.BuildInformation;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Features.Packages.Mapping;
using Octopus.Core.Features.Packages.MessageContracts;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Packages;
using Octopus.Core.Packages;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Packages;

class GetBuiltInPackagesRequestHandler(
    IBuiltInPackageRepository builtInPackageRepository,
    ICreatePackageResourceFromPackage packageResourceCreator,
    PackageBuildInformationLoader buildInformationLoader) : IHandleRequest<GetBuiltInPackagesRequest, GetBuiltInPackagesResponse>
{
    public async Task<GetBuiltInPackagesResponse> Handle(GetBuiltInPackagesRequest request, CancellationToken cancellationToken)
    {
        // Skip and take come from the request's paging values and are passed unchanged to
        // whichever query runs.
        var (skip, take) = request.GetPaginationValues();

        (IEnumerable<IPackage> queryResult, int totalResults) results;

        // Latest is nullable, so "== true" treats null the same as false. With Latest true and no
        // filter, the search receives a null filter.
        if (!string.IsNullOrWhiteSpace(request.Filter) || request.Latest == true)
        {
            // A NuGet package id is rejected alongside a filter or Latest, because this branch
            // would otherwise ignore it silently.
            if (!string.IsNullOrWhiteSpace(request.NuGetPackageId))
                throw new DomainException("Only one of either nuGetPackageId or filter may be specified");
            results = await SearchForLatestVersions(request.Filter, skip, take, cancellationToken);
        }

        else if (!string.IsNullOrWhiteSpace(request.NuGetPackageId))
            results = await GetVersions(request.NuGetPackageId, skip, take, cancellationToken);
        else
        {
            // An empty search string with listAllVersions true is the unfiltered listing: every
            // version of every package, paged.
            var result = await builtInPackageRepository.GetPackagesContaining("", CancellationToken.None, skip: skip, take: take, listAllVersions: true);
            results = new ValueTuple<IEnumerable<IPackage>, int>(result.Item1, result.Item2);
        }

        return new GetBuiltInPackagesResponse(
            (await (await buildInformationLoader.GetBuildInformation(results.queryResult.ToArray(), cancellationToken)).ToAsyncEnumerable()
                           .Select(async (packageWithBuildInformation, ct) =>
                           {
                               var (package, buildInformation) = packageWithBuildInformation;
                               var packageFeed = await builtInPackageRepository.GetFeed(ct);
                               // A null IncludeNotes or IncludeWorkItems becomes false through
                               // GetValueOrDefault.
                               return await packageResourceCreator.CreateBuiltIn(package,
                                                                                 request.SpaceId,
                                                                                 packageFeed.Id,
                                                                                 request.IncludeNotes.GetValueOrDefault(),
                                                                                 buildInformation,
                                                                                 request.IncludeWorkItems.GetValueOrDefault(),
                                                                                 ct);
                           })
                           .ToArrayAsync(cancellationToken))
                           .ToPaginatedCollection(Route.Api.ForSpace(request.SpaceId).Packages.Template, skip, take, results.totalResults, new
                           {
                               filter = request.Filter,
                               includeNotes = request.IncludeNotes,
                               latest = request.Latest,
                               nugetpackageid = request.NuGetPackageId
                           }));
    }

    /// <summary>
    /// This passes listAllVersions: false, unlike the unfiltered listing, so only the latest version of each package is returned.
    /// </summary>
    async Task<(IEnumerable<IPackage> queryResult, int totalResults)> SearchForLatestVersions(string? filter, int skip, int take, CancellationToken cancellationToken)
    {
        var result = await builtInPackageRepository.GetPackagesContaining(filter, cancellationToken, skip: skip, take: take, listAllVersions: false);
        return new ValueTuple<IEnumerable<IPackage>, int>(result.Item1, result.Item2);
    }

    /// <summary>
    /// Lists the versions of one package id, paged. Unlike the delta signature handler, it passes
    /// no version search options.
    /// </summary>
    async Task<(IEnumerable<IPackage> queryResult, int totalResults)> GetVersions(string packageId, int skip, int take, CancellationToken cancellationToken)
    {
        // The caller only reaches this with a non-blank id, so the null check guards direct use
        // only.
        if (packageId == null)
            throw new ArgumentNullException(nameof(packageId));

        var result = await builtInPackageRepository.GetVersions(packageId, cancellationToken, skip: skip, take: take);
        return new ValueTuple<IEnumerable<IPackage>, int>(result.Item1, result.Item2);
    }
}
