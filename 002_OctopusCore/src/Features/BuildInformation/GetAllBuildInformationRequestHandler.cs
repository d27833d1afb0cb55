/*
 * Lists stored build information records as one page of API results. Handle reads the skip and
 * take values from the request and builds a BuildInformationRetriever with them and the request's
 * package id, version text, partial package id and latest-only switch. The retriever narrows a
 * query on the read-only store and returns the matching records with a total count. Handle maps
 * each record, with or without work items as the request asks, and wraps them in a paginated
 * collection that carries that count and the space's build information route.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.BuildInformation;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Packages;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.BuildInformation;

namespace Octopus.Core.Features.BuildInformation
{
    partial class GetAllBuildInformationRequestHandler : IHandleRequest<GetAllBuildInformationRequest, GetAllBuildInformationResponse>
    {
        readonly IReadOnlyDocumentStore<BuildInformationPersistenceModel, string> store;
        readonly IOctopusBuildInformationMapper buildInformationMapper;

        public GetAllBuildInformationRequestHandler(IReadOnlyDocumentStore<BuildInformationPersistenceModel, string> store,
                                                    IOctopusBuildInformationMapper buildInformationMapper)
        {
            this.store = store;
            this.buildInformationMapper = buildInformationMapper;
        }

        public async Task<GetAllBuildInformationResponse> Handle(GetAllBuildInformationRequest request, CancellationToken cancellationToken)
        {
            // The nullable skip and take found here decide whether the retriever pages in the
            // store or slices the full result in memory.
            var (skip, take) = request.GetPaginationValues(0, 30);
            var (buildInformationPersistenceModels, totalResults) = await new BuildInformationRetriever(store,
                    request.PackageId,
                    request.Filter,
                    request.PartialPackageId,
                    request.Latest,
                    skip,
                    take)
                .GetBuildInformationContaining(cancellationToken);

            // The total from the retriever, not the length of this page, goes into the collection,
            // so clients can tell how many records match in all.
            return new GetAllBuildInformationResponse(buildInformationPersistenceModels.Select(p => buildInformationMapper.Map(p, request.IncludeWorkItems))
                                                                                       .ToPaginatedCollection(Route.Api.ForSpace(request.SpaceId).BuildInformation.Template, skip, take, totalResults, request));
        }

        partial class BuildInformationRetriever
        {
            readonly IReadOnlyDocumentStore<BuildInformationPersistenceModel, string> store;
            readonly string packageId;
            readonly string filter;
            readonly string partialPackageId;
            readonly bool latestOnly;
            readonly int? skip;
            readonly int? take;
            /// <summary>
            /// Starts as the store query narrowed in the constructor; LoadAllBuildInformation adds
            /// more conditions to this same field before running it.
            /// </summary>
            IQueryable<BuildInformationPersistenceModel> query;

            public BuildInformationRetriever(IReadOnlyDocumentStore<BuildInformationPersistenceModel, string> store,
                                             string packageId,
                                             string searchTerm,
                                             string partialPackageId,
                                             bool latestOnly,
                                             int? skip,
                                             int? take)
            {
                this.store = store;
                this.packageId = packageId;
                filter = searchTerm;
                this.partialPackageId = partialPackageId;
                this.latestOnly = latestOnly;
                this.skip = skip;
                this.take = take;

                query = SelectBuildInformationQuery(store.Query());
            }

            public async Task<(BuildInformationPersistenceModel[], int)> GetBuildInformationContaining(CancellationToken cancellationToken)
            {
                return await LoadBuildInformation(cancellationToken);
            }

            /// <summary>
            /// Store-side paging is used only when both skip and take are given. Otherwise every
            /// match is loaded, and skip and take are applied in memory. The count returned is the
            /// size of the full set, so 50 matches with skip 40 and no take gives 10 records and a
            /// total of 50.
            /// </summary>
            async Task<(BuildInformationPersistenceModel[], int)> LoadBuildInformation(CancellationToken cancellationToken)
            {
                if (skip != null && take != null)
                {
                    return await LoadPagedBuildInformation(skip.Value, take.Value, cancellationToken);
                }

                var allBuildInformationData = await LoadAllBuildInformation(cancellationToken);

                IEnumerable<BuildInformationPersistenceModel> paginatedBuildInformation = allBuildInformationData.Item1;

                if (skip != null)
                    paginatedBuildInformation = paginatedBuildInformation.Skip((int)skip);

                if (take != null)
                    paginatedBuildInformation = paginatedBuildInformation.Take((int)take);

                return (paginatedBuildInformation.ToArray(), allBuildInformationData.Item2);
            }

            async Task<(BuildInformationPersistenceModel[], int)> LoadAllBuildInformation(CancellationToken cancellationToken)
            {
                if (!string.IsNullOrEmpty(packageId))
                    query = query.Where(p => p.PackageId == packageId);

                // Version is cast through object to string so that the query can match the search
                // text anywhere in the version.
                if (!string.IsNullOrWhiteSpace(filter))
                    query = query.Where(b => ((string)(object)b.Version).Contains(filter));

                if (!string.IsNullOrWhiteSpace(partialPackageId))
                    query = query.Where(p => p.PackageId.Contains(partialPackageId));

                // Records are sorted by package id, then by version with the highest first, so
                // that the first record of each package is its newest.
                IAsyncEnumerable<BuildInformationPersistenceModel> resultAsync = query
                                                                           .OrderBy(p => p.PackageId)
                                                                           .ThenByDescending(p => p.Version)
                                                                           .AsAsyncEnumerable(cancellationToken);

                // Groups by package id without regard to case and keeps the first record of each
                // group. For A 1.2, A 1.0 and B 2.0 this yields A 1.2 and B 2.0, and the count
                // becomes 2.
                if (latestOnly)
                {
                    resultAsync = resultAsync.GroupBy(package => package.PackageId, p => p, StringComparer.OrdinalIgnoreCase)
                                             .Select(g => g.First());
                }

                var result = await resultAsync.ToArrayAsync(cancellationToken);
                return (result, result.Length);
            }

            /// <summary>
            /// Runs once from the constructor. Each non-blank value adds one condition: an exact
            /// package id, text within the version, or text within the package id.
            /// </summary>
            IQueryable<BuildInformationPersistenceModel> SelectBuildInformationQuery(IQueryable<BuildInformationPersistenceModel> query)
            {
                if (!string.IsNullOrEmpty(packageId))
                    query = query.Where(m => m.PackageId == packageId);

                if (!string.IsNullOrWhiteSpace(filter))
                    query = query.Where(b => ((string)(object)b.Version).Contains(filter));

                if (!string.IsNullOrWhiteSpace(partialPackageId))
                    query = query.Where(m => m.PackageId.Contains(partialPackageId));

                return query;
            }
        }
    }
}
