/*
 * Serves one page of packages from the built-in feed, choosing among three queries by the
 * request's query string: a filter or latest search, all versions of one package id, or an
 * unfiltered listing. Each query returns its page and sets the total match count through an out
 * parameter. Each package becomes a resource stamped with the feed's id, and the self, template
 * and pagination links are built from the same skip and take.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Nancy;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Model.Feed;
using Octopus.Core.Packages;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Data.Model;
using Octopus.Data.Resources;
using CalvaDor.Web.Api;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Routes.Api;

namespace CalvaDor.Web.Api.Actions.PackageRepository
{
    public class PackageRepositoryListAction : CustomActionResponder<PackageRepositoryListAction>
    {
        static readonly OctopusJsonRegistration<ResourceCollection<PackageResource>> resourceResponse = RegisterReturnedResponse<ResourceCollection<PackageResource>>(HttpStatusCode.OK);
        /// <summary>
        /// Returned when nuGetPackageId is sent together with a non-blank filter or with
        /// latest=true.
        /// </summary>
        static readonly BadRequestRegistration missingPackageIdRegistration = RegisterBadRequest("Only one of either nuGetPackageId or filter may be specified.");

        readonly IBuiltInPackageRepository builtInPackageRepository;
        readonly PackageRoutes packageRoutes;
        readonly PackageHelper packageHelper;

        public PackageRepositoryListAction(IBuiltInPackageRepository builtInPackageRepository, PackageRoutes packageRoutes, PackageHelper packageHelper)
        {
            this.builtInPackageRepository = builtInPackageRepository;
            this.packageRoutes = packageRoutes;
            this.packageHelper = packageHelper;
        }

        protected override Permission ActionLevelPermission
        {
            get { return Permission.None; }
        }

        protected override IResponseProvider ExecuteRegistered()
        {
            // Absent paging arguments fall back to a page of 30 starting at 0, so a bare request
            // behaves like take=30, skip=0.
            var take = (int?) ConvertArg<int?>(Request.Query.take) ?? 30;
            var skip = (int?) ConvertArg<int?>(Request.Query.skip) ?? 0;
            string filter = Request.Query.filter;

            string packageId = Request.Query.nuGetPackageId;
            bool includeNotes = ConvertArg<bool>(Request.Query.includeNotes);
            bool latest = ConvertArg<bool>(Request.Query.latest);

            IEnumerable<IPackage> packages;
            int count;

            // latest=true sends the request down the search path even with no filter, so the
            // filter passed on may then be null or blank.
            if ((!string.IsNullOrWhiteSpace(filter) || latest))
            {
                if (!string.IsNullOrWhiteSpace(packageId))
                {
                    return missingPackageIdRegistration.Response();
                }
                packages = SearchForLatestVersions(filter, skip, take, out count);
            }
            else if (!string.IsNullOrWhiteSpace(packageId))
            {
                packages = GetVersions(packageId, skip, take, out count);
            }
            else
            {
                // Same repository call as the search path but with an empty search term, listing
                // packages without narrowing by name.
                packages = builtInPackageRepository.GetPackagesContaining("", CancellationToken.None, out count, skip, take, true, false);
            }

            // The page size reported is the requested take, not how many packages came back:
            // take=30 with 12 results still gives ItemsPerPage 30 while TotalResults is the count.
            int totalResults = take;
            var result = new ResourceCollection<PackageResource>(
                packages.Select(p => packageHelper.ToBuiltInPackageResource(p, builtInPackageRepository.GetFeed().Id, includeNotes)),
                LinkCollection.Self(ResolveLink(packageRoutes.Template, new { skip, take, filter, nuGetPackageId = packageId })).Add("Template", packageRoutes.Template).Pagination((s, t) => ResolveLink(packageRoutes.Template, null, s, t), skip, totalResults, count))
            {
                ItemsPerPage = totalResults,
                TotalResults = count
            };
            return resourceResponse.ReturnOctopusJson(this, result);
        }

        IEnumerable<IPackage> SearchForLatestVersions(string filter, int skip, int take, out int count)
        {
            return builtInPackageRepository.GetPackagesContaining(filter, CancellationToken.None, out count, skip, take, true, false);
        }

        IEnumerable<IPackage> GetVersions(string packageId, int skip, int take, out int count)
        {
            // ExecuteRegistered calls this only with a non-blank id, so this check only matters
            // for other callers.
            if (packageId == null) throw new ArgumentNullException("packageId");
            return builtInPackageRepository.GetVersions(packageId, CancellationToken.None, out count, skip, take, true);
        }
    }
}
