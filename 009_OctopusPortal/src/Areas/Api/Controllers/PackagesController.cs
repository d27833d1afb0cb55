/*
 * Serves package data from the NuGet feeds stored as Feed documents. Every action loads the feed
 * by id, builds a repository from the feed's URI and credentials, and queries that repository.
 * Index and Versions return the packages as PackageResource JSON. Notes renders one version's
 * release notes as an HTML fragment and keeps it in the HTTP cache, so repeated requests skip the
 * feed query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web.Mvc;
using MarkdownSharp;
using NuGet;
using Octopus.Core.Model;
using Octopus.Core.Packaging;
using Octopus.Portal.Application;
using Octopus.Portal.Application.Authentication;
using Octopus.Portal.Application.Extensions;
using Octopus.Portal.Models;
using Raven.Client;

namespace Octopus.Portal.Areas.Api.Controllers
{
    [JsonErrors]
    [OctopusAuthorize]
    public class PackagesController : OctopusController
    {
        readonly IDocumentSession session;
        readonly IPackageRepositoryFactory packageRepositoryFactory;

        public PackagesController(IDocumentSession session, IPackageRepositoryFactory packageRepositoryFactory)
        {
            this.session = session;
            this.packageRepositoryFactory = packageRepositoryFactory;
        }

        public JsonNetResult Index(string feedId, string packageId, bool partialMatch = false, bool includeMultipleVersions = true, int take = 20)
        {
            var feed = session.Load<Feed>(feedId);
            // An unknown feed id returns an empty list, not an error.
            if (feed == null)
                return JsonNet(new PackageResource[0]);
            var repo = packageRepositoryFactory.CreateRepository(feed.FeedUri, feed.GetCredentials());
            var packages = partialMatch ? SearchForPackagesNamedLike(repo, packageId, take) : FindPackageNamed(repo, packageId, take);
            // Distinct keeps the first package of each id. After FindPackageNamed's descending
            // sort, that is the highest listed version, and the result is then ordered by id.
            // Otherwise every version stays, newest first.
            if (!includeMultipleVersions)
                packages = packages.Distinct(PackageEqualityComparer.Id).OrderBy(o => o.Id).ToList();
            else
                packages = packages.OrderByDescending(p => p.Version).ToList();
            return JsonNet(packages.Select(p => PackageResource.CreateFrom(feed, p)));
        }

        [HttpGet]
        public JsonNetResult Versions(string feedId, string[] packageIds)
        {
            var feed = session.Load<Feed>(feedId);
            if (feed == null)
                return JsonNet(new PackageResource[0]);
            var repo = packageRepositoryFactory.CreateRepository(feed.FeedUri, feed.GetCredentials());
            // Grouping on the upper-cased id merges ids that differ only in case, so 'Acme' and
            // 'ACME' come back as one run sorted newest first. Unlisted versions are dropped after
            // sorting.
            var packages = repo.FindPackages(packageIds).ToList().GroupBy(o => o.Id.ToUpperInvariant()).Select(g => g.OrderByDescending(v => v.Version)).SelectMany(g => g).Where(p => p.IsListed()).ToList();
            return JsonNet(packages.Select(p => PackageResource.CreateFrom(feed, p)));
        }

        [HttpGet]
        public ContentResult Notes(string feedId, string packageId, string version)
        {
            // A key such as 'feeds-1:Acme.Web:1.0.0' holds the finished HTML for that one version.
            var cacheKey = feedId + ":" + packageId + ":" + version;
            var note = HttpContext.Cache.Get(cacheKey) as string;
            if (note != null)
                return Content(note, "text/html");

            var feed = session.Load<Feed>(feedId);
            // This message is plain text and is not cached, so the feed is looked up again on the
            // next request.
            if (feed == null)
                return Content("The feed for this package has been deleted.");

            var repo = packageRepositoryFactory.CreateRepository(feed.FeedUri, feed.GetCredentials());
            var package = repo.FindPackage(packageId, SemanticVersion.Parse(version));

            var releaseNotes = package.ReleaseNotes;
            // When a package has no release notes, its description is shown instead.
            if (string.IsNullOrWhiteSpace(releaseNotes))
                releaseNotes = package.Description;
            var published = package.Published.HasValue ? "Published: " + package.Published.NormalFormatDateAndTime() : null;

            var sb = new StringBuilder();
            if (published != null)
                sb.Append("<p class='small'>").Append(published).Append("</p>");
            if (!string.IsNullOrWhiteSpace(releaseNotes))
            {
                var markdown = new Markdown(new MarkdownOptions {AutoHyperlink = true, LinkEmails = true});
                // Encoding first makes any HTML in the notes show as text, so Markdown produces
                // the only markup in the fragment.
                releaseNotes = markdown.Transform(System.Web.HttpUtility.HtmlEncode(releaseNotes.Trim()));
                sb.Append("<div class='markdown'>").Append(releaseNotes).Append("</div>");
            }

            note = sb.ToString();
            // No absolute expiry combined with a ten-minute span gives a sliding expiry: the entry
            // lives as long as it is read at least every ten minutes.
            HttpContext.Cache.Insert(cacheKey, note, null, System.Web.Caching.Cache.NoAbsoluteExpiration, TimeSpan.FromMinutes(10));

            return Content(sb.ToString(), "text/html");
        }

        static List<IPackage> FindPackageNamed(IPackageRepository repository, string packageId, int take)
        {
            return repository.FindPackagesById(packageId).ToList()
                .OrderByDescending(x => x.Version)
                .Where(p => p.IsListed()).ToList();
        }

        static List<IPackage> SearchForPackagesNamedLike(IPackageRepository repository, string packageId, int take)
        {
            // Matches the text in either the id or the title and keeps only latest versions. It
            // caps the result at 30 before dropping unlisted ones, so fewer than 30 may come back.
            return repository.GetPackages().Where(p => p.Id.Contains(packageId) || (p.Title != null && p.Title.Contains(packageId)))
                    .Where(p => p.IsLatestVersion || p.IsAbsoluteLatestVersion).Take(30).ToList()
                    .Where(p => p.IsListed())
                    .OrderBy(o => o.Id).ToList();
        }
    }
}
